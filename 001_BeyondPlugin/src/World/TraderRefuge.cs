using System;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>
/// The trader's refuge island, shared by the hub and the private floor shops: its meshes come from
/// RefugeGeometry (island, outcrops, pavilion, star chart, lanterns, furniture, boss memorials and
/// the horizon sky), are prepared once step by step, and are placed under a layout root through the
/// scenery planner. Dedicated servers build only the walkable, colliding parts.
/// </summary>
internal sealed class TraderRefuge : IDisposable
{
    // The rest brazier stands on the island's east side, clear of the counters and services.
    private static readonly Vector3 BrazierOffset = new(7f, 0f, 1.5f);
    private readonly NativeScenery _scenery;
    private readonly List<UnityEngine.Object> _owned = new();
    private readonly Mesh[] _furniture = new Mesh[3];
    private readonly Mesh[] _memorials = new Mesh[RefugeGeometry.TrophyMemorialCount];
    private IEnumerator<Action> _preparation;
    private Mesh _island, _outcrops, _pavilion, _trim, _chart, _lanterns, _horizon, _stars, _chair;
    private Material _ground, _stone, _glow, _sky;
    private string _failure = "";
    private bool _ready;
    private bool _disposed;

    public TraderRefuge(NativeScenery scenery) => _scenery = scenery;

    internal bool AssetsReady => _ready;

    /// <summary>
    /// Runs one preparation step. A failure is kept, and every later call throws it again until
    /// ResetFailedPreparation.
    /// </summary>
    internal void PrepareStep()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(TraderRefuge));
        if (_failure.Length > 0) throw new InvalidOperationException("Trader refuge preparation failed: " + _failure);
        if (_ready) return;
        _preparation ??= Preparation().GetEnumerator();
        try
        {
            if (_preparation.MoveNext()) _preparation.Current();
            else _ready = true;
        }
        catch (Exception error)
        {
            _failure = error.GetBaseException().Message;
            Release();
            throw;
        }
    }

    /// <summary>Forgets a failed preparation, so the next PrepareStep starts again from the beginning.</summary>
    internal void ResetFailedPreparation()
    {
        if (_failure.Length == 0) return;
        _failure = "";
        Release();
    }

    /// <summary>
    /// Places the refuge at center. The island and outcrops carry static_solid colliders, as the
    /// arrival check needs; the sanctuary is installed only at the shared hub's centre.
    /// </summary>
    internal void Build(Transform parent, Vector3 center)
    {
        if (!_ready) throw new InvalidOperationException("Trader refuge assets are not prepared.");
        GameObject root = null;
        _scenery.Run(() =>
        {
            root = new GameObject("Beyond trader refuge");
            root.transform.SetParent(parent, false);
            root.transform.position = center;
        });
        _scenery.Run(() => Part(root.transform, "refuge island", _island, _ground, true));
        _scenery.Run(() => Part(root.transform, "refuge outcrops", _outcrops, _stone, true));
        _scenery.Run(() => Part(root.transform, "refuge pavilion", _pavilion, _stone, true));
        _scenery.Run(() => Part(root.transform, "refuge pavilion trim", _trim, _stone, false));
        _scenery.Run(() => Part(root.transform, "refuge star chart", _chart, _glow, false));
        _scenery.Run(() => Part(root.transform, "refuge lanterns", _lanterns, _glow, false));
        _scenery.Run(() =>
        {
            // Bodies block; tops and thin details only show.
            for (int part = 0; part < _furniture.Length; part++)
                Part(root.transform, "refuge furniture " + part, _furniture[part], _stone, part == 0);
        });
        _scenery.Run(() => RestFire(root.transform, center));
        if (!ServerPresentation.Headless) _scenery.Run(() => Sky(root.transform, center));
        if ((center - SharedTraderHubSpace.Center).sqrMagnitude < 0.0001f)
        {
            _scenery.Run(() => RefugeTraderShield.Attach(root.transform, center));
            _scenery.Run(() => Chair(root.transform, center));
        }
    }

    /// <summary>
    /// One step per boss memorial around the shore, tiers 1 to 8, each with its light and hover
    /// plaque; the ring shows only the tiers this character has reached.
    /// </summary>
    internal IEnumerable<Action> TrophyRingSteps(Transform parent, Vector3 center)
    {
        if (!_ready) throw new InvalidOperationException("Trader refuge assets are not prepared.");
        RefugeTrophyRing ring = null;
        yield return () =>
        {
            var root = new GameObject("Beyond refuge trophy ring");
            root.transform.SetParent(parent, false);
            root.transform.position = center;
            ring = root.AddComponent<RefugeTrophyRing>();
        };
        for (int tier = 1; tier <= RefugeGeometry.TrophyMemorialCount; tier++)
        {
            int current = tier;
            yield return () =>
            {
                var (x, z, y, yaw, _) = RefugeGeometry.TrophyMemorialPlacement(current);
                var memorial = Part(ring.transform, "boss memorial " + current, _memorials[current - 1], _stone, true);
                memorial.transform.localPosition = new Vector3(x, y, z);
                memorial.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                var hover = memorial.AddComponent<RefugeTrophyMemorial>();
                hover.Initialize(current);
                var glow = new GameObject("boss memorial light " + current);
                glow.transform.SetParent(memorial.transform, false);
                glow.transform.localPosition = Vector3.up * RefugeGeometry.TrophyMemorialHeight(current);
                var light = glow.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = TrialWorld.PortalColor;
                light.range = 4f;
                light.intensity = 1.2f;
                light.shadows = LightShadows.None;
                // The memorial stone always stands with its plaque; only its light waits for the tier.
                ring.Register(current, null, light, hover);
            };
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Release();
    }

    private IEnumerable<Action> Preparation()
    {
        yield return () => _island = Own(MeshOf("Beyond refuge island", RefugeGeometry.Island()));
        yield return () => _outcrops = Own(MeshOf("Beyond refuge outcrops", RefugeGeometry.Outcrops()));
        yield return () =>
        {
            _pavilion = Own(MeshOf("Beyond refuge pavilion", RefugeGeometry.Pavilion()));
            _trim = Own(MeshOf("Beyond refuge pavilion trim", RefugeGeometry.Pavilion(true)));
        };
        yield return () =>
        {
            _chart = Own(MeshOf("Beyond refuge star chart", RefugeGeometry.Chart()));
            _lanterns = Own(MeshOf("Beyond refuge lanterns", RefugeGeometry.Lanterns()));
        };
        yield return () =>
        {
            for (int part = 0; part < _furniture.Length; part++)
                _furniture[part] = Own(MeshOf("Beyond refuge furniture " + part, RefugeGeometry.Furniture(part)));
            _chair = Own(MeshOf("Beyond compact chair", RefugeGeometry.Furniture(3)));
        };
        for (int tier = 1; tier <= _memorials.Length; tier++)
        {
            int current = tier;
            yield return () => _memorials[current - 1] =
                Own(MeshOf("Beyond boss memorial " + current, RefugeGeometry.TrophyMemorial(current)));
        }
        // Colliders need no materials; a dedicated server stops here.
        if (ServerPresentation.Headless) yield break;
        yield return () =>
        {
            // The sky's flow and star layers animate their own copies of the horizon.
            _horizon = Own(MeshOf("Beyond refuge horizon", RefugeGeometry.Horizon()));
            _stars = Own(MeshOf("Beyond refuge horizon stars", RefugeGeometry.Horizon()));
        };
        int size = RefugeGeometry.GroundTextureSize;
        var pixels = new Color[size * size];
        // The ground texture is painted 64 rows a step.
        for (int first = 0; first < size; first += 64)
        {
            int start = first;
            yield return () =>
            {
                for (int y = start; y < Math.Min(size, start + 64); y++)
                    for (int x = 0; x < size; x++)
                    {
                        var (r, g, b) = RefugeGeometry.StoneAlbedo(x / (double)size, y / (double)size);
                        pixels[y * size + x] = new Color(r, g, b, 1f);
                    }
            };
        }
        yield return () =>
        {
            var texture = Own(new Texture2D(size, size, TextureFormat.RGBA32, true)
                { name = "Beyond refuge ground", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear });
            texture.SetPixels(pixels);
            texture.Apply(true);
            _ground = _scenery.RefugeGroundMaterial(texture);
        };
        yield return () =>
        {
            _stone = _scenery.MarbleSource();
            _glow = Own(new Material(CosmicPortalAssets.Native("Additive")) { name = "Beyond refuge lantern glow" });
            _sky = Own(new Material(CosmicPortalAssets.Native("Alpha Blended")) { name = "Beyond refuge sky" });
        };
    }

    private GameObject Part(Transform parent, string name, Mesh mesh, Material material, bool solid)
    {
        var item = new GameObject("Beyond " + name);
        item.transform.SetParent(parent, false);
        if (solid)
        {
            item.layer = LayerMask.NameToLayer("static_solid");
            item.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        if (!ServerPresentation.Headless)
        {
            item.AddComponent<MeshFilter>().sharedMesh = mesh;
            item.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        return item;
    }

    // Hallvard's compact black-marble chair at the table's south end, facing the table along +z.
    private void Chair(Transform root, Vector3 center)
    {
        var seat = Part(root, "compact black-marble chair", _chair, _stone, true).AddComponent<HallvardTableSeat>();
        seat.Attach = new GameObject("Beyond compact chair seat").transform;
        seat.Attach.SetParent(seat.transform, false);
        seat.Attach.localPosition = new Vector3(-7.5f, .45f, .2f);
        seat.Table = center + new Vector3(-7.5f, .96f, 2f);
        seat.ActorRoot = center + new Vector3(-7.5f, RefugeGeometry.IslandHeight(-7.5f, .2f), .2f);
        seat.Error = "";
    }

    // A native brazier with a heat area the rest-fire checks accept.
    private void RestFire(Transform root, Vector3 center)
    {
        Vector3 local = BrazierOffset + Vector3.up * RefugeGeometry.IslandHeight(BrazierOffset.x, BrazierOffset.z);
        var brazier = _scenery.CreateRefugeBrazier(root, center + local, out Vector3 flame);
        var heat = new GameObject("Beyond refuge rest fire");
        heat.SetActive(false);
        heat.transform.SetParent(brazier.transform, false);
        heat.transform.position = flame;
        heat.layer = LayerMask.NameToLayer("character_trigger");
        var range = heat.AddComponent<SphereCollider>();
        range.radius = 3f;
        range.isTrigger = true;
        var area = heat.AddComponent<EffectArea>();
        area.m_type = EffectArea.Type.Heat;
        var fire = heat.AddComponent<RefugeRestFire>();
        fire.Heat = area;
        fire.Range = range;
        heat.SetActive(true);
    }

    // The horizon sky, kept under the camera by its motion while the player is home.
    private void Sky(Transform root, Vector3 center)
    {
        var sky = new GameObject("Beyond refuge horizon");
        sky.SetActive(false);
        sky.transform.SetParent(root, false);
        sky.transform.position = center;
        var flow = new CosmicFlowMesh(_horizon, horizon: true);
        var stars = new CosmicFlowMesh(_stars, stars: true);
        foreach (var (name, mesh) in new[] { ("flow", _horizon), ("stars", _stars) })
        {
            var layer = new GameObject("Beyond refuge horizon " + name);
            layer.transform.SetParent(sky.transform, false);
            layer.AddComponent<MeshFilter>().sharedMesh = mesh;
            layer.AddComponent<MeshRenderer>().sharedMaterial = _sky;
        }
        sky.AddComponent<RefugeHorizonMotion>().Initialize(flow, stars, center);
        sky.SetActive(true);
    }

    private static Mesh MeshOf(string name, RefugeGeometry.Shape shape)
    {
        int count = shape.Vertices.Length / 3;
        var vertices = new Vector3[count];
        var uv = new Vector2[count];
        var colors = new Color[count];
        for (int n = 0; n < count; n++)
        {
            vertices[n] = new Vector3(shape.Vertices[n * 3], shape.Vertices[n * 3 + 1], shape.Vertices[n * 3 + 2]);
            uv[n] = new Vector2(shape.UV[n * 2], shape.UV[n * 2 + 1]);
            colors[n] = new Color(shape.Colors[n * 4], shape.Colors[n * 4 + 1], shape.Colors[n * 4 + 2], shape.Colors[n * 4 + 3]);
        }
        var mesh = new Mesh { name = name };
        if (count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.colors = colors;
        mesh.triangles = shape.Triangles;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private T Own<T>(T asset) where T : UnityEngine.Object
    {
        _owned.Add(asset);
        return asset;
    }

    // Drops every owned asset and the preparation, so a later PrepareStep starts over.
    private void Release()
    {
        _preparation?.Dispose();
        _preparation = null;
        _ready = false;
        foreach (var asset in _owned)
            if (asset != null) UnityEngine.Object.Destroy(asset);
        _owned.Clear();
        if (_ground != null) _scenery.ReleaseGroundMaterial(_ground);
        _ground = null;
        _stone = _glow = _sky = null;
    }
}
