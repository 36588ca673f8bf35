/*
 * Creates and owns the shared materials, meshes and flash lights for Conclave effects. Prepare
 * runs once: it builds textures from ConclaveEffectTextures bytes, clones materials from
 * ConclaveArt bases or a creature material, generates a quad, a sphere and a tapered tube, and
 * records every created object in Assets. Dispose destroys the lights and everything recorded,
 * then nulls Channel, which reopens Prepare's guard. Flash lazily creates a two-light
 * ConclaveFlashLights object and passes nearby flashes to it.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class ConclaveVfxAssets
{
    /// <summary>
    /// Every object Prepare creates, kept so Dispose can destroy it.
    /// </summary>
    private static readonly List<UnityEngine.Object> Assets = new();
    private static ConclaveFlashLights _lights;
    internal static Material Channel, Flare, Cloud, Flame, Flow, Field, Grit;
    internal static Mesh Quad, Orb, Tube;
    internal static readonly Color Energy = new(.1f, .72f, 1f, .65f), Hot = new(1.4f, .47f, .1f, .7f), White = new(1.65f, 1.9f, 2.1f, .8f);

    internal static void Prepare(Material creature)
    {
        Material Make(ConclaveEffectTexture kind, Material basis)
        {
            // Make builds a 128×128 mipmapped RGBA texture. Current and Stars tile; the other
            // kinds clamp at the edges.
            Texture2D t = new(128,128, TextureFormat.RGBA32, true){ name = "Beyond original Conclave " + kind }; t.wrapMode = kind is ConclaveEffectTexture.Current or ConclaveEffectTexture.Stars ? TextureWrapMode.Repeat : TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            // The bytes are read as consecutive RGBA quadruples and must hold 128×128 of them for
            // SetPixels32. Apply(true, true) builds mipmaps and drops the CPU copy, so the pixels
            // cannot be read or edited afterwards.
            byte[] bytes = ConclaveEffectTextures.Create(kind); Color32[] pixels = new Color32[bytes.Length/4]; for (int i=0;i<pixels.Length;i++) pixels[i]=new(bytes[i*4],bytes[i*4+1],bytes[i*4+2],bytes[i*4+3]); t.SetPixels32(pixels); t.Apply(true,true); Assets.Add(t);
            // _InvFade is set only where the base shader has it.
            Material m = new(basis){ name = "Beyond Conclave " + kind, mainTexture = t, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero }; ConclaveArt.Tint(m, Color.white); if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade",1.5f); Assets.Add(m); return m;
        }
        // Channel doubles as the prepared flag.
        if (Channel != null) return;
        Channel = Make(ConclaveEffectTexture.ChannelNoise, ConclaveArt.Energy); Flare = Make(ConclaveEffectTexture.Flare, ConclaveArt.Energy); Cloud = Make(ConclaveEffectTexture.Cloud, ConclaveArt.Transparent); Flow = Make(ConclaveEffectTexture.Current, ConclaveArt.Energy); Field = Make(ConclaveEffectTexture.Stars, ConclaveArt.Energy);
        // Flame shares Cloud's texture but uses the Energy base rather than Transparent.
        Flame = new Material(ConclaveArt.Energy){ name = "Beyond incandescent contact vapour", mainTexture = Cloud.mainTexture, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero }; ConclaveArt.Tint(Flame,Color.white); Assets.Add(Flame);
        // Grit copies the creature material onto a plain white texture and removes the normal,
        // metallic and emission maps and keywords, leaving a flat grey surface.
        Grit = new Material(creature){ name = "Beyond small contact fragments", mainTexture = Texture2D.whiteTexture }; ConclaveArt.Tint(Grit,new(.22f,.25f,.26f));
        foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" }) if (Grit.HasProperty(p)) Grit.SetTexture(p,null);
        Grit.DisableKeyword("_NORMALMAP"); Grit.DisableKeyword("_METALLICGLOSSMAP"); Grit.DisableKeyword("_EMISSION"); Assets.Add(Grit);
        // A 2×2 quad in the XY plane, centred on the origin.
        Quad = MakeMesh("Conclave soft flare", new[]{new Vector3(-1,-1,0),new Vector3(1,-1,0),new Vector3(1,1,0),new Vector3(-1,1,0)}, new[]{0,2,1,0,3,2}, new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(0,1)});

        List<Vector3> v = new(); List<Vector2> uv = new(); List<int> tri = new();
        // Builds a unit sphere of 13 rows by 21 columns, with rows starting at the top pole. The
        // column at 360° repeats the first so u can reach 1 at the seam, which makes the row
        // stride 21 below.
        for (int lat = 0; lat <= 12; lat++) for (int lon = 0; lon <= 20; lon++)
        {
            float longitude = lon * Mathf.PI * 2 / 20, latitude = lat * Mathf.PI / 12; v.Add(new(Mathf.Cos(longitude)*Mathf.Sin(latitude), Mathf.Cos(latitude), Mathf.Sin(longitude)*Mathf.Sin(latitude))); uv.Add(new(lon/20f,lat/12f));
        }
        for (int lat=0;lat<12;lat++) for (int lon=0;lon<20;lon++) { int a=lat*21+lon; tri.AddRange(new[]{a,a+1,a+21,a+1,a+22,a+21}); }
        Orb = MakeMesh("Conclave textured energy shell", v.ToArray(), tri.ToArray(), uv.ToArray()); v.Clear(); uv.Clear(); tri.Clear();
        for (int ring = 0; ring <= 8; ring++) for (int side = 0; side <= 12; side++)
        {
            // Builds 9 rings from z = 0 to 1, with 13 vertices each including a repeated seam and
            // a radius from ConclaveBeamProfile; v runs from 0 to 4 along the length.
            float angle = side * Mathf.PI * 2f / 12f, t = ring / 8f, radius = ConclaveBeamProfile.Radius(t);
            v.Add(new(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, t)); uv.Add(new(side / 12f, ring * .5f));
        }
        for (int ring = 0; ring < 8; ring++) for (int side = 0; side < 12; side++)
        { int a = ring * 13 + side; tri.AddRange(new[] { a, a + 1, a + 13, a + 1, a + 14, a + 13 }); }
        Tube = MakeMesh("Conclave tapered thermal core tube", v.ToArray(), tri.ToArray(), uv.ToArray());
        // These colours replace MakeMesh's white ones and fade alpha along the tube.
        Color[] col = new Color[v.Count]; for (int i=0;i<col.Length;i++) col[i]=new(1,1,1,ConclaveBeamProfile.Opacity(v[i].z)); Tube.colors=col;
    }

    private static Mesh MakeMesh(string name, Vector3[] points, int[] triangles, Vector2[] uv)
    {
        Mesh m = new() { name = name, vertices = points, triangles = triangles, uv = uv }; Color[] colors = new Color[points.Length]; for(int i=0;i<colors.Length;i++) colors[i]=Color.white; m.colors=colors; m.RecalculateNormals(); m.RecalculateBounds(); Assets.Add(m); return m;
    }

    internal static void Flash(Vector3 point, Color color, float strength)
    {
        Camera camera = Utils.GetMainCamera();
        // Flashes more than 30 m from the main camera, or with no camera, are ignored before any
        // light is created.
        if (camera == null || (camera.transform.position - point).sqrMagnitude > 30f * 30f) return;
        if (_lights == null) { GameObject container = new("Beyond bounded Conclave contact lighting"); _lights = container.AddComponent<ConclaveFlashLights>(); _lights.Initialize(); }
        _lights.Flash(point, color, strength);
    }

    internal static void Dispose()
    {
        if (_lights != null) UnityEngine.Object.Destroy(_lights.gameObject);
        _lights = null;
        foreach (UnityEngine.Object o in Assets) if (o != null) UnityEngine.Object.Destroy(o);
        Assets.Clear(); Channel = null;
    }
}

/// <summary>
/// Pools two point lights for brief flashes. Each slot keeps its start time and strength, and
/// Update fades them.
/// </summary>
internal sealed class ConclaveFlashLights : MonoBehaviour
{
    private readonly Light[] _lights = new Light[2];
    private readonly float[] _start = new float[2], _power = new float[2];

    internal void Initialize()
    {
        // Initialize must run before the first Update reads _lights; ConclaveVfxAssets.Flash calls
        // it right after AddComponent.
        for (int i = 0; i < 2; i++)
        {
            GameObject fixture = new($"Finite local flash {i}"); fixture.transform.SetParent(transform, false);
            Light light = fixture.AddComponent<Light>(); light.type = LightType.Point; light.shadows = LightShadows.None; light.range = 5f; light.enabled = false;
            _lights[i] = light;
        }
    }

    internal void Flash(Vector3 point, Color color, float strength)
    {
        // The slot with the older start time is reused, or slot 1 on a tie. A new flash is dropped
        // only if that slot is lit, began under .03 s ago and was stronger, so a burst of hits
        // keeps the brightest.
        int slot = _start[0] < _start[1] ? 0 : 1;
        if (_lights[slot].enabled && Time.time - _start[slot] < .03f && strength < _power[slot]) return;
        _start[slot] = Time.time; _power[slot] = Mathf.Clamp(strength, 0, 1.6f); _lights[slot].transform.position = point + Vector3.up * .25f;
        // Channels are capped at 1 and alpha is discarded, so an HDR colour such as White gives
        // white light.
        _lights[slot].color = new(Mathf.Min(1, color.r), Mathf.Min(1, color.g), Mathf.Min(1, color.b)); _lights[slot].enabled = true;
    }

    private void Update()
    {
        for (int i = 0; i < 2; i++)
        {
            // Each light stays on for .16 s with intensity power·e^(−25·age); at strength 1 that
            // is about .37 at .04 s and .018 when it switches off.
            float age = Time.time - _start[i]; _lights[i].enabled = age < .16f; _lights[i].intensity = _power[i] * Mathf.Exp(-age * 25f);
        }
    }
}
