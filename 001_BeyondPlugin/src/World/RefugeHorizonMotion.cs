/*
 * Drives the refuge island's ambient presentation and protection, with most parts gated on the
 * local player being within 45 m of an anchor point. RefugeHorizonMotion keeps two flow meshes
 * under the camera every frame and advances their animation at about 10 Hz. RefugeAurora sways and
 * stretches its own transform, and RefugeAmbientMotes starts or clears a particle system as the
 * player arrives or leaves. RefugeRestFire keeps a static set of enabled hearths that IsNear scans
 * for a point inside an active heat trigger sphere. RefugeTraderShield is installed through
 * Attach, builds a NoMonsters trigger area whenever it is enabled, and over several Update calls
 * loads a native forcefield asset, validates it and clones its material into a local dome.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>
/// Initialize must run before the first LateUpdate: both mesh fields start as null! and LateUpdate
/// calls Update on them without a null check.
/// </summary>
internal sealed class RefugeHorizonMotion : MonoBehaviour
{
    private CosmicFlowMesh _flow = null!;
    private CosmicFlowMesh _stars = null!;
    /// <summary>
    /// Unscaled time at which the next mesh animation step may run; it starts at 0, so the first
    /// in-range frame animates at once.
    /// </summary>
    private float _next;
    /// <summary>
    /// Fixed anchor for the proximity test, set once by Initialize, because this object's own
    /// position follows the camera and would always be near the player.
    /// </summary>
    private Vector3 _home;

    internal void Initialize(CosmicFlowMesh flow, CosmicFlowMesh stars, Vector3 home)
    {
        _flow = flow;
        _stars = stars;
        _home = home;
    }

    // Camera-follow is a geometry re-anchor, not a native animation: it must
    // track the camera at render rate (the mesh is local to this object, so
    // its world position each frame is exactly the parent's). Only the
    // flow/twinkle shader animation is throttled to ~10 Hz. Nothing moves
    // while the local player is more than 45 m from home.
    private void LateUpdate()
    {
        Player? player = Player.m_localPlayer;
        // Squared distances avoid a square root: a player 50 m away gives 2500, which exceeds
        // 2025, so nothing moves that frame.
        if (player == null || (player.transform.position - _home).sqrMagnitude > 45f * 45f)
        {
            return;
        }

        Camera? main = Utils.GetMainCamera();
        if (main != null)
        {
            // Runs before the throttle check, so the re-centering 4 m below the camera happens
            // every rendered frame and is never held back by it.
            transform.position = main.transform.position - Vector3.up * 4f;
        }

        if (Time.unscaledTime < _next)
        {
            return;
        }

        // Scheduled from the current time rather than from _next, so after a long gap the
        // animation resumes at 10 Hz instead of running several catch-up steps.
        _next = Time.unscaledTime + 0.1f;
        // Both meshes get the same unscaled timestamp, so they stay in phase and keep animating
        // when game time is slowed or paused.
        _flow.Update(Time.unscaledTime);
        _stars.Update(Time.unscaledTime);
    }
}

/// <summary>
/// Sways and breathes its own transform at most 10 times a second, and only while the local player
/// is within 45 m of this object.
/// </summary>
internal sealed class RefugeAurora : MonoBehaviour
{
    private float _next;

    private void Update()
    {
        if (Time.unscaledTime < _next)
        {
            return;
        }

        // The throttle advances before the distance check, so an absent or distant player is
        // re-checked only every 0.1 s.
        _next = Time.unscaledTime + 0.1f;
        Player? player = Player.m_localPlayer;
        if (player == null || (player.transform.position - transform.position).sqrMagnitude > 45f * 45f)
        {
            return;
        }

        // Slows the clock so the sway is long: sin(0.045t) repeats about every 140 s (2π / 0.045).
        float time = Time.unscaledTime * 0.045f;
        // Yaw stays within ±4° and roll within ±2°, with roll at 0.7× the rate, so the two axes
        // drift out of step.
        transform.localRotation = Quaternion.Euler(
            0f,
            Mathf.Sin(time) * 4f,
            Mathf.Cos(time * 0.7f) * 2f);
        // Only Y is stretched, by at most ±3.5%; this overwrites localScale, so any authored scale
        // on this transform is replaced by values near 1.
        transform.localScale = new Vector3(
            1f,
            1f + Mathf.Sin(time * 1.3f) * 0.035f,
            1f);
    }
}

/// <summary>
/// Needs a ParticleSystem on the same GameObject; Awake caches it and Update toggles it by player
/// proximity.
/// </summary>
internal sealed class RefugeAmbientMotes : MonoBehaviour
{
    private ParticleSystem _particles = null!;
    private float _next;

    private void Awake()
    {
        _particles = GetComponent<ParticleSystem>();
    }

    private void Update()
    {
        if (Time.unscaledTime < _next)
        {
            return;
        }

        // Dormant until the local player walks up (same throttle-then-act
        // shape as RefugeAurora).
        _next = Time.unscaledTime + 0.5f;
        Player? player = Player.m_localPlayer;
        // A missing local player counts as not nearby, so the motes stop and clear when no player
        // exists.
        bool nearby = player != null &&
                      (player.transform.position - transform.position).sqrMagnitude
                      < 45f * 45f;
        // Checking isPlaying first means Play and Stop fire only on transitions, not on every
        // half-second poll.
        if (nearby && !_particles.isPlaying)
        {
            _particles.Play();
        }
        else if (!nearby && _particles.isPlaying)
        {
            // Clears live particles as well as emission, so leaving range removes the motes at
            // once instead of letting them fade out.
            _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}

// A decorative hearth that warms through a native Heat EffectArea; IsNear
// reports whether a point lies inside an active hearth's trigger sphere.
internal sealed class RefugeRestFire : MonoBehaviour
{
    /// <summary>
    /// Assigned by whatever builds the hearth; IsNear skips this fire while either field is null or
    /// disabled.
    /// </summary>
    internal EffectArea Heat = null!;
    internal SphereCollider Range = null!;
    /// <summary>
    /// Shared by all hearths, with membership following enable state; being a set makes the
    /// repeated Remove from OnDisable and OnDestroy harmless.
    /// </summary>
    private static readonly HashSet<RefugeRestFire> Active = new();

    private void OnEnable() { Active.Add(this); }
    private void OnDisable() { Active.Remove(this); }
    private void OnDestroy() { Active.Remove(this); }

    internal static bool IsNear(Vector3 point)
    {
        // A non-finite coordinate can never lie inside a sphere, so it returns false without
        // scanning.
        if (!float.IsFinite(point.x) || !float.IsFinite(point.y) || !float.IsFinite(point.z))
        {
            return false;
        }

        foreach (RefugeRestFire fire in Active)
        {
            // Skips destroyed entries (Unity's overloaded null), disabled hearths, areas whose
            // type flags lack Heat, and ranges that are not enabled triggers.
            if (fire == null || !fire.isActiveAndEnabled || fire.Heat == null ||
                !fire.Heat.isActiveAndEnabled || (fire.Heat.m_type & EffectArea.Type.Heat) == 0 ||
                fire.Range == null || !fire.Range.enabled || !fire.Range.isTrigger)
            {
                continue;
            }

            Transform transform = fire.Range.transform;
            Vector3 scale = transform.lossyScale;
            // Uses the largest absolute axis, as a sphere collider grows under non-uniform scale:
            // radius 2 under scale (1, 3, 0.5) reaches 6 m.
            float globalScale = Mathf.Max(
                Mathf.Abs(scale.x),
                Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            float radiusAlone = fire.Range.radius * globalScale;
            // Moves the collider's local center offset into world space, so an off-center range is
            // tested where it actually sits.
            Vector3 center = transform.TransformPoint(fire.Range.center);
            // Inclusive test on squared distances: a point exactly on the radius counts as near.
            if ((point - center).sqrMagnitude <= radiusAlone * radiusAlone)
            {
                return true;
            }
        }

        return false;
    }
}

// The trader's seat: the chair attach point, the table position and the
// seated actor's root.
internal sealed class HallvardTableSeat : MonoBehaviour
{
    internal Transform Attach = null!;
    internal Vector3 Table;
    internal Vector3 ActorRoot;
    internal string Error = "The compact chair has not finished preparation.";
}

// The refuge's own safety: a native NoMonsters EffectArea on the character
// trigger layer, parented to this island's root, plus a local decorative copy
// of the vanilla trader forcefield dome.
internal sealed class RefugeTraderShield : MonoBehaviour
{
    /// <summary>
    /// Trigger radius in metres; it also sizes the dome, since the unit-diameter source sphere is
    /// scaled to twice this (48).
    /// </summary>
    internal const float Radius = 24f;

    /// <summary>
    /// Child name Attach looks for under the parent, so a repeated Attach finds the existing
    /// installation.
    /// </summary>
    private const string RootName = "Beyond native trader sanctuary";
    private const string SourceName = "ForceField";
    /// <summary>
    /// Maps the source name to the identifier the lease resolves it by; keys compare ordinally.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sources =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [SourceName] = "a5b9ec06e50ce46ee815658f83785f89"
        };
    /// <summary>
    /// No materials are requested from the lease; the dome's material is copied from the resolved
    /// source instead.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoMaterials =
        new Dictionary<string, string>();
    // The vanilla forcefield source, resolved and verified before the local
    // decoration is built.
    private readonly RiftNativeAssetLease _lease =
        new(Sources, NoMaterials);
    /// <summary>
    /// Step sequence from the lease; each element is an action run in its own Update call, so
    /// loading is spread across frames.
    /// </summary>
    private System.Collections.Generic.IEnumerator<Action>? _loading;
    private GameObject? _area;
    private GameObject? _visual;
    private Material? _material;
    /// <summary>
    /// Progress: 0 starts loading, 1 steps the load, 2 builds the dome, 3 is finished; Update does
    /// nothing once it reaches 3.
    /// </summary>
    private int _stage;
    /// <summary>
    /// Set on any load or build failure; dome work stops for this component's lifetime while the
    /// NoMonsters area stays.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Set by OnDestroy so teardown runs once and OnEnable and Update stop acting.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Only Attach sets this, so a RefugeTraderShield added any other way never builds its area in
    /// OnEnable.
    /// </summary>
    private bool _initialized;

    // Installs the sanctuary once under the refuge root at its exact center.
    internal static void Attach(Transform parent, Vector3 center)
    {
        // The center must match SharedTraderHubSpace.Center within 1 cm (0.0001 is 0.01 squared).
        if (parent == null || (center - SharedTraderHubSpace.Center).sqrMagnitude >= 0.0001f)
        {
            throw new InvalidOperationException(
                "Trader sanctuary needs the exact active refuge root.");
        }

        // Find searches only direct children by name.
        Transform? existing = parent.Find(RootName);
        if (existing != null)
        {
            // Only this component's exact empty installation is authority.
            if (existing.GetComponent<RefugeTraderShield>() == null ||
                (existing.position - center).sqrMagnitude > 0.0001f)
            {
                throw new InvalidOperationException(
                    "Conflicting refuge sanctuary retained.");
            }
            // A matching installation already exists, so a repeated call changes nothing.
            return;
        }

        GameObject? root = null;
        try
        {
            // Checked here as well as in OnEnable so a missing layer fails before any GameObject
            // is created.
            int characterTrigger =
                LayerMask.NameToLayer("character_trigger");
            if (characterTrigger < 0)
            {
                throw new InvalidOperationException(
                    "Native trader sanctuary trigger layer is unavailable.");
            }

            root = new GameObject(RootName);
            // Kept inactive while configured; a component added to an inactive object does not get
            // OnEnable until activation.
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            // World position is set after parenting, so the root lands exactly on center whatever
            // the parent's own transform.
            root.transform.position = center;
            // Trigger radius and dome size are in local units, so any inherited scale would change
            // their world size; this rejects it.
            if ((root.transform.lossyScale - Vector3.one).sqrMagnitude > 0.0001f)
            {
                throw new InvalidOperationException(
                    "Refuge sanctuary needs the authored unscaled island.");
            }
            RefugeTraderShield component = root.AddComponent<RefugeTraderShield>();
            // Preconditions are complete before OnEnable may run.
            component._initialized = true;
            // Activation runs OnEnable, which builds the NoMonsters area; if that throws, the
            // catch below destroys the root.
            root.SetActive(true);
        }
        catch
        {
            if (root != null)
            {
                // Removes the partly built root before the exception goes back to the caller.
                UnityEngine.Object.Destroy(root);
            }
            throw;
        }
    }

    /// <summary>
    /// Builds a fresh trigger area on each enable; OnDisable destroys it, so at most one area
    /// exists while enabled.
    /// </summary>
    private void OnEnable()
    {
        if (!_initialized || _disposed)
        {
            return;
        }
        int characterTrigger = LayerMask.NameToLayer("character_trigger");
        if (characterTrigger < 0)
        {
            throw new InvalidOperationException(
                "Native trader sanctuary trigger layer is unavailable.");
        }

        _area = new GameObject("Native NoMonsters refuge area");
        // Configured while inactive so the EffectArea first becomes active with its layer,
        // collider and type already set.
        _area.SetActive(false);
        _area.transform.SetParent(transform, false);
        _area.layer = characterTrigger;

        SphereCollider collider = _area.AddComponent<SphereCollider>();
        collider.radius = Radius;
        collider.isTrigger = true;

        EffectArea effectArea = _area.AddComponent<EffectArea>();
        effectArea.m_type = EffectArea.Type.NoMonsters;
        // Affects all characters, not only players, and applies no status effect.
        effectArea.m_playerOnly = false;
        effectArea.m_statusEffect = string.Empty;

        _area.SetActive(true);
        // Re-shows a dome built earlier and hidden by OnDisable.
        if (_visual != null)
        {
            _visual.SetActive(true);
        }
    }

    private void OnDisable()
    {
        if (_visual != null)
        {
            _visual.SetActive(false);
        }

        if (_area != null)
        {
            _area.SetActive(false);
            // Destroyed rather than kept, so the next OnEnable makes a new one; the field is
            // cleared so OnDisable does not touch it twice.
            UnityEngine.Object.Destroy(_area);
            _area = null;
        }
    }

    /// <summary>
    /// Advances one stage per call, and in stage 1 one lease step per call, so the dome appears
    /// several frames after enabling.
    /// </summary>
    private void Update()
    {
        // Local-only decoration: dedicated servers have no UI/presentation job.
        if (_disposed || _failed || ServerPresentation.Headless || _stage == 3)
        {
            return;
        }

        try
        {
            if (_stage == 0)
            {
                _loading = _lease.LoadSteps(new[] { SourceName }).GetEnumerator();
                _stage = 1;
            }
            else if (_stage == 1)
            {
                if (_loading == null)
                {
                    throw new InvalidOperationException(
                        "Trader dome source preparation is missing.");
                }
                // The lease owns source identity and pacing.
                if (_loading.MoveNext())
                {
                    // Runs the step the lease produced and returns, leaving the next step for the
                    // next frame.
                    _loading.Current();
                    return;
                }
                _loading.Dispose();
                _loading = null;
                _stage = 2;
            }
            else
            {
                // If this component is later disabled, OnDisable hides the dome built here.
                AttachVisual();
                _stage = 3;
            }
        }
        catch (Exception exception)
        {
            // Any failure ends dome work for good: the partial visual, the enumerator and the
            // lease are released, while the NoMonsters area built in OnEnable stays.
            _failed = true;
            ReleaseVisual();
            _loading?.Dispose();
            _loading = null;
            _lease.Dispose();
            // GetBaseException reports the innermost cause.
            UnityEngine.Debug.LogWarning(
                "Beyond refuge trader dome art unavailable; native monster avoidance remains active: " +
                exception.GetBaseException().Message);
        }
    }

    private void AttachVisual()
    {
        GameObject? source = _lease.Resolve(SourceName);
        if (source == null)
        {
            throw new InvalidOperationException("Native trader forcefield source is unavailable.");
        }

        MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>(true);
        MeshRenderer[] renderers = source.GetComponentsInChildren<MeshRenderer>(true);
        // Exactly one mesh filter and one renderer, both on the source root, so the dome can be a
        // single child with the copied mesh and material.
        if (filters.Length != 1 || renderers.Length != 1 ||
            filters[0].transform != source.transform ||
            renderers[0].transform != source.transform)
        {
            throw new InvalidOperationException(
                "Native trader forcefield hierarchy changed.");
        }

        Mesh sourceMesh = filters[0].sharedMesh;
        Material[] sourceMaterials = renderers[0].sharedMaterials;
        // Accepts only this one-submesh sphere whose bounds are centered and of size 1, which the
        // scale of twice Radius relies on; any mismatch rejects the asset.
        if (sourceMesh == null ||
            sourceMesh.name != "Sphere" ||
            sourceMesh.vertexCount != 515 ||
            sourceMesh.subMeshCount != 1 ||
            sourceMesh.bounds.center.sqrMagnitude > 0.000001f ||
            (sourceMesh.bounds.size - Vector3.one).sqrMagnitude > 0.000001f ||
            sourceMaterials.Length != 1 || sourceMaterials[0] == null ||
            sourceMaterials[0].name != SourceName)
        {
            throw new InvalidOperationException(
                "Native trader forcefield geometry or material changed.");
        }

        Material owner = sourceMaterials[0];
        // The shader must run on this device and expose every property checked here.
        if (owner.shader == null ||
            owner.shader.name != "Custom/Distortion" ||
            !owner.shader.isSupported || !owner.HasProperty("_Color") ||
            !owner.HasProperty("_NormalTex") || !owner.HasProperty("_WaveVel") ||
            !owner.HasProperty("_RefractionIntensity"))
        {
            throw new InvalidOperationException(
                "Native trader forcefield shader changed or is unsupported.");
        }

        Texture? normal = owner.GetTexture("_NormalTex");
        if (normal == null ||
            normal.name != "wave-normal_low" ||
            normal.width != 64 ||
            normal.height != 64)
        {
            throw new InvalidOperationException(
                "Native trader forcefield wave surface changed.");
        }

        // Copies the shared material so the dome owns an instance it can destroy without touching
        // the native one.
        _material = new Material(owner)
        {
            name = "Beyond owned refuge trader dome"
        };
        _visual = new GameObject(
            "Native trader protective dome",
            typeof(MeshFilter),
            typeof(MeshRenderer));
        // Hidden while parented, scaled and given its mesh and material.
        _visual.SetActive(false);
        _visual.transform.SetParent(transform, false);
        // Unit sphere scaled to the area's radius; no collider is added.
        _visual.transform.localScale = Vector3.one * (Radius * 2f);
        _visual.GetComponent<MeshFilter>().sharedMesh = sourceMesh;
        Renderer renderer = _visual.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        // The dome neither casts nor receives shadows.
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        _visual.SetActive(true);
    }

    /// <summary>
    /// Destroys only what this component created, the dome object and the material copy; the shared
    /// source mesh is only unreferenced.
    /// </summary>
    private void ReleaseVisual()
    {
        if (_visual != null)
        {
            _visual.SetActive(false);
            MeshFilter? filter = _visual.GetComponent<MeshFilter>();
            if (filter != null)
            {
                filter.sharedMesh = null;
            }
            MeshRenderer? renderer = _visual.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = null;
            }
            UnityEngine.Object.Destroy(_visual);
            _visual = null;
        }

        if (_material != null)
        {
            UnityEngine.Object.Destroy(_material);
            _material = null;
        }
    }

    /// <summary>
    /// Nested finally blocks make each release run even if an earlier one throws: enumerator, then
    /// visual, then lease.
    /// </summary>
    private void OnDestroy()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        try
        {
            _loading?.Dispose();
            _loading = null;
        }
        finally
        {
            try
            {
                ReleaseVisual();
            }
            finally
            {
                _lease.Dispose();
            }
        }
    }
}
