/*
 * Gives a container whose network object matches the "runechest" kind a purple finish, and undoes
 * it when the container no longer matches or the component is destroyed. LateUpdate calls Apply
 * every half second once a container is set. Apply synchronizes the chest state each time, but
 * builds the visuals only once, through Create, and never on a headless server. Create swaps
 * tinted copies into the renderers and recolours the lights, or adds one accent light when there
 * are none, recording everything it changed so Release can reverse it. If Create throws, the
 * partial changes are reverted and a new attempt waits 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal sealed class PersonalRunicChestVisual : MonoBehaviour
{
    // Keep the native Valheim mesh readable while giving the personal chest a subtle
    // purple material treatment rather than replacing its distinctive form.
    private static readonly Color Purple = new(0.48f, 0.16f, 0.80f);

    /// <summary>
    /// Holds one copy per distinct source material, and these are the only materials Release
    /// destroys.
    /// </summary>
    private readonly List<Material> _materials = [];
    /// <summary>
    /// Release puts the original array back only while the renderer still holds exactly the tinted
    /// array, so materials that other code set later are left alone.
    /// </summary>
    private readonly List<(Renderer Renderer, Material[] Original, Material[] Tinted)> _renderers = [];
    /// <summary>
    /// Release restores a light's colour and intensity only while the light is still Purple.
    /// </summary>
    private readonly List<(Light Light, Color Colour, float Intensity)> _lights = [];
    private GameObject _accentLight;
    private Container _container;
    private bool _ready;
    private float _retryAt;
    private float _nextCheck;
    /// <summary>
    /// Holds the last logged failure, so a failure that keeps repeating is logged once, not every
    /// 30 seconds.
    /// </summary>
    private string _error = "";

    internal void Apply(Container container)
    {
        _container = container;
        // A container that does not match loses any earlier tint, and because Release also clears
        // _container, LateUpdate stops polling it.
        if (!Pov6IslandServices.Matches(container.GetComponent<ZNetView>()?.GetZDO(), "runechest"))
        {
            Release();
            return;
        }

        // Runs on every call, headless or not and even after the look is ready, because LateUpdate
        // calls back in every half second.
        Pov6IslandServices.SynchronizeRuneChest(container);

        if (ServerPresentation.Headless || _ready)
        {
            return;
        }

        if (Time.unscaledTime < _retryAt)
        {
            return;
        }

        try
        {
            Create(container);
            _ready = true;
        }
        catch (Exception ex)
        {
            Release();
            // Release cleared _container, so it is set again here to keep LateUpdate calling Apply
            // after the 30-second wait.
            _container = container;
            _retryAt = Time.unscaledTime + 30f;
            var message = ex.GetBaseException().Message;
            if (_error != message)
            {
                _error = message;
                Debug.LogWarning("Beyond personal runic chest retains its original native appearance: " + message);
            }
        }
    }

    private void Create(Container container)
    {
        var nativeBounds = PersonalRunicChestLook.NativeBounds(container.gameObject);
        var renderers = container.GetComponentsInChildren<MeshRenderer>(true);
        // Unexpected renderer counts abort the whole tint, and Apply's catch then reverts whatever
        // was already changed.
        if (renderers.Length is < 1 or > 64)
        {
            throw new InvalidOperationException("The native personal chest render hierarchy changed.");
        }

        var originalToTinted = new Dictionary<Material, Material>();
        foreach (var renderer in renderers)
        {
            var original = renderer.sharedMaterials;
            if (original.Length is < 1 or > 8 || original.Any(material => material == null))
            {
                throw new InvalidOperationException("The native personal chest surface slots changed.");
            }

            var tinted = new Material[original.Length];
            for (var slot = 0; slot < original.Length; slot++)
            {
                var source = original[slot];
                var shaderName = source.shader == null ? "" : source.shader.name;
                // Materials with no _Color, materials queued at 2500 or later (past the opaque
                // geometry queues), transparent materials and particle or effect shaders stay as
                // they are in their slots.
                if (!source.HasProperty("_Color") || source.renderQueue >= 2500 ||
                    source.GetTag("RenderType", false, "") == "Transparent" ||
                    shaderName.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    shaderName.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tinted[slot] = source;
                    continue;
                }

                // Renderers that share a source material also share its single tinted copy.
                if (!originalToTinted.TryGetValue(source, out var material))
                {
                    material = new Material(source)
                    {
                        name = "Beyond personal chest " + source.name,
                        hideFlags = HideFlags.DontSave,
                        enableInstancing = true
                    };
                    _materials.Add(material);
                    originalToTinted.Add(source, material);
                    var color = source.color;
                    // Keep the native mesh readable, but remove the cold blue
                    // bias of the client material. The production Dry Refuge
                    // desaturation is preserved, and the purple finish remains
                    // close to the ordinary restrained shrine treatment.
                    var restrainedColor = new Color(
                        Mathf.Clamp01((color.r - 0.088f) / 0.600f),
                        Mathf.Clamp01((color.g - 0.200f) / 0.600f),
                        Mathf.Clamp01((color.b - 0.240f) / 0.600f),
                        color.a);
                    // For a white source (1,1,1), each channel minus its offset and divided by 0.6
                    // clamps to 1, and blending 45% toward (0.43,0.34,0.53) gives about
                    // (0.74,0.70,0.79).
                    material.color = Color.Lerp(restrainedColor, new Color(0.430f, 0.340f, 0.530f, restrainedColor.a), 0.45f);
                    NativeScenery.DryRefugeMaterial(material);
                }

                tinted[slot] = material;
            }

            _renderers.Add((renderer, original, tinted));
            renderer.sharedMaterials = tinted;
        }

        var lights = container.GetComponentsInChildren<Light>(true);
        if (lights.Length > 16)
        {
            throw new InvalidOperationException("The native personal chest light count changed.");
        }

        foreach (var light in lights)
        {
            _lights.Add((light, light.color, light.intensity));
            light.color = Purple;
            // Light intensity is capped at 0.28, and a light that is already dimmer keeps its own
            // value.
            light.intensity = Mathf.Min(0.28f, light.intensity);
        }

        // Used only when the chest has no lights of its own. It sits at the bounds' centre in x,
        // 65% of their height up, and 0.07 past their far z face.
        if (lights.Length == 0)
        {
            _accentLight = new GameObject("Beyond personal chest violet accent")
            {
                hideFlags = HideFlags.DontSave,
                layer = container.gameObject.layer
            };
            _accentLight.transform.SetParent(container.transform, false);
            var localAccent = new Vector3(
                nativeBounds.center.x,
                nativeBounds.min.y + (nativeBounds.size.y * 0.65f),
                nativeBounds.max.z + 0.07f);
            // The local offset is turned by the container's rotation so the light stays in front
            // of the chest whichever way the chest faces.
            _accentLight.transform.position = container.transform.position + (container.transform.rotation * localAccent);
            var light = _accentLight.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Purple;
            light.intensity = 0.16f;
            light.range = 1.4f;
            light.shadows = LightShadows.None;
        }
    }

    private void LateUpdate()
    {
        if (_container == null || Time.unscaledTime < _nextCheck)
        {
            return;
        }

        // Throttles the re-check to at most one Apply per half second of unscaled time.
        _nextCheck = Time.unscaledTime + 0.50f;
        Apply(_container);
    }

    internal void Release()
    {
        foreach (var tuple in _renderers)
        {
            if (tuple.Renderer != null && tuple.Renderer.sharedMaterials.SequenceEqual(tuple.Tinted))
            {
                tuple.Renderer.sharedMaterials = tuple.Original;
            }
        }

        foreach (var tuple in _lights)
        {
            if (tuple.Light != null && tuple.Light.color == Purple)
            {
                tuple.Light.color = tuple.Colour;
                tuple.Light.intensity = tuple.Intensity;
            }
        }

        foreach (var material in _materials)
        {
            if (material != null)
            {
                Destroy(material);
            }
        }

        if (_accentLight != null)
        {
            Destroy(_accentLight);
        }

        _accentLight = null;
        _renderers.Clear();
        _lights.Clear();
        _materials.Clear();
        _container = null;
        _ready = false;
    }

    private void OnDestroy()
    {
        // Restores the shared renderers and lights before the look registry drops this component.
        Release();
        PersonalRunicChestLook.Forget(this);
    }
}
