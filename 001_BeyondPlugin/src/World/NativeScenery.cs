/*
 * Builds and places static scenery from the game's native prefabs. Get clones a prefab once into
 * an inactive, cached template under a hidden root, strips behaviour, physics, audio, light and
 * most particle components, swaps materials for dry copies and measures root-local mesh bounds;
 * every placement method then instantiates that template and positions it from those bounds.
 * Derived materials (tinted, snow, luminous, ground) are cached per source and kept in an owned
 * list so Dispose can destroy them. Plan and Run let callers record placements as a queue instead
 * of executing them. Quest models add per-source limits and a scene-wide hierarchy budget tracked
 * in counters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

/// <summary>Inactive bounded clones of the local client's exact native models.</summary>
internal sealed class NativeScenery : IDisposable
{
    /// <summary>
    /// A cached inactive clone plus its measurements; every placement instantiates Root and
    /// positions it from Bounds, which is in Root-local space and, for quest models, is later
    /// replaced by a mesh-and-collider envelope.
    /// </summary>
    private sealed class Template
    {
        public GameObject Root;
        public Bounds Bounds;
        /// <summary>
        /// Root-local position of the first qualifying point light, recorded before lights are
        /// destroyed; null when none was found or the template is unlit.
        /// </summary>
        public Vector3? LampAnchor;
        /// <summary>
        /// Get always assigns this field, starting from the same default colour when no point light
        /// supplies one.
        /// </summary>
        public Color LampColor = new(1, 0.58f, 0.27f);
    }

    /// <summary>
    /// Per-source limits for quest models, checked once per prefab in QuestModelTemplate;
    /// QuestSourceColliders, QuestSourceLods and QuestSourceParticles are also used as caps
    /// elsewhere in this class (collider count in NativeClearanceBounds, kept particle count and
    /// diagnostic path length in Get), so changing them changes those paths too.
    /// </summary>
    private const int QuestSourceNodes = 1024;
    private const int QuestSourceRenderers = 256;
    private const int QuestSourceColliders = 128;
    private const int QuestSourceLods = 64;
    private const int QuestSourceParticles = 32;
    /// <summary>
    /// Running totals for quest placements, increased only after a quest clone passes the scene
    /// budget and is activated; nothing in this class ever decreases them.
    /// </summary>
    private int _questModelCount;
    private int _questModelNodes;
    private int _questModelRenderers;
    private int _questModelColliders;
    /// <summary>
    /// Largest single quest clone seen so far, reported only through QuestModelDiagnostics.
    /// </summary>
    private int _questLargestModelNodes;
    private int _questLargestModelRenderers;
    private int _questLargestModelColliders;
    /// <summary>
    /// Scene-wide quest budget: PlaceQuestModel rejects a clone whose counts would push any running
    /// total past these.
    /// </summary>
    private const int QuestSceneModels = 4096;
    private const int QuestSceneNodes = 65536;
    private const int QuestSceneRenderers = 16384;
    private const int QuestSceneColliders = 8192;
    /// <summary>
    /// Inactive parent of all cached templates; because it is inactive, template clones never run
    /// or render, and Dispose destroys it together with every template.
    /// </summary>
    private readonly GameObject _templates;
    /// <summary>
    /// Makes the adapter-restore log line appear at most once per catalogue instance.
    /// </summary>
    private bool _vpoRestoreReported;
    /// <summary>
    /// Set only through CreatePreciseCatalogue; enables refuge snow-cap removal and the extra
    /// zeroing of material snow and rain inputs in dry copies.
    /// </summary>
    private bool _refugeWeatherFree;
    /// <summary>
    /// Lazily built Rift surface materials, one per bank flag, also registered in _materials for
    /// disposal.
    /// </summary>
    private Material _riftNaturalEarth;
    private Material _riftNaturalBank;
    /// <summary>
    /// Templates by prefab name, with a ":lit" suffix for lit variants; Get caps it at 64 entries
    /// and TryEcologyAsset keeps six of those free.
    /// </summary>
    private readonly Dictionary<string, Template> _cache = new();
    /// <summary>
    /// Dry material copies shared across templates; Dispose hands their destruction to this cache
    /// and its destroy callback.
    /// </summary>
    private readonly SceneryMaterialCache<Material> _dry;
    /// <summary>
    /// Tint copies keyed by source material; _warm is also filled by ApplySandstone, so whichever
    /// call first meets a source decides the copy both reuse.
    /// </summary>
    private readonly Dictionary<Material, Material> _warm = new();
    private readonly Dictionary<Material, Material> _frost = new();
    /// <summary>
    /// _snow is filled by both Place and PlaceLandscape with different recipes, so the first call
    /// for a source fixes the copy both later reuse.
    /// </summary>
    private readonly Dictionary<Material, Material> _snow = new();
    /// <summary>
    /// Every derived material this instance creates outside the dry cache; Dispose destroys all of
    /// them and ReleaseGroundMaterial removes single entries.
    /// </summary>
    private readonly List<Material> _materials = new();
    /// <summary>
    /// Emissive copies keyed by source and glow colour, so the same plant in two colours gets two
    /// materials; PlaceLandscape caps it at 24 pairs.
    /// </summary>
    private readonly Dictionary<(Material Source, Color Glow), Material> _luminousPlants = new();
    /// <summary>
    /// Prefabs whose source hierarchy already passed the quest limits, so the scan runs once per
    /// prefab.
    /// </summary>
    private readonly HashSet<string> _questCheckedSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Template keys, with the ":lit" suffix where relevant, already pruned and re-measured for
    /// quest use.
    /// </summary>
    private readonly HashSet<string> _questMeasuredTemplates = new(StringComparer.Ordinal);
    /// <summary>
    /// Snow copies made by SnowCrownMaterial: this one holds the light tree form, _strongSnow the
    /// whitened form.
    /// </summary>
    private readonly Dictionary<Material, Material> _vistaSnow = new();
    private readonly Dictionary<Material, Material> _strongSnow = new();
    /// <summary>
    /// Whitened albedos per source texture, capped at 16 and destroyed in DisposeSnowAlbedos.
    /// </summary>
    private readonly Dictionary<Texture, Texture2D> _snowAlbedos = new();
    /// <summary>
    /// Non-null only while Plan runs its callback; deferring methods enqueue themselves into it.
    /// </summary>
    private Queue<Action> _planning;
    /// <summary>
    /// Precise mode measures only active variants, shows only the new WearNTear state and lets
    /// rooted landscape pieces use native vegetation ground offsets.
    /// </summary>
    private readonly bool _preciseDatums;
    /// <summary>
    /// When set, prefab sources come from this resolver first, and Get runs the Rift-only
    /// processing (ground-cover conversion and snow material swap).
    /// </summary>
    private readonly Func<string, GameObject> _sourceResolver;
    /// <summary>
    /// Supplies the plain materials that replace snow materials in SuppressRiftSnow; a null result
    /// there throws.
    /// </summary>
    private readonly Func<string, Material> _riftMaterialResolver;
    /// <summary>
    /// Created on the first PaintedFloorMaterial call and shared by every painted floor material
    /// afterwards.
    /// </summary>
    private Texture2D _floorFlatNormal;

    /// <summary>
    /// Creates the hidden inactive template root under parent without changing its local transform;
    /// nothing is cloned until the first Get.
    /// </summary>
    public NativeScenery(Transform parent, bool preciseDatums = false, Func<string, GameObject> sourceResolver = null, Func<string, Material> riftMaterialResolver = null)
    {
        _preciseDatums = preciseDatums;
        _sourceResolver = sourceResolver;
        _riftMaterialResolver = riftMaterialResolver;
        _templates = new GameObject("Beyond inactive scenery templates");
        _templates.SetActive(false);
        _templates.transform.SetParent(parent, false);
        // The dry cache releases its materials with the frame-deferred Destroy.
        _dry = new SceneryMaterialCache<Material>(material =>
        {
            UnityEngine.Object.Destroy(material);
        });
    }

    /// <summary>
    /// Returns the template's mesh bounds grown to include every enabled, non-trigger collider on
    /// an active path, relative to the mesh bounds' bottom centre, the point placement methods put
    /// on the ground. Example: mesh bounds centred (0.5, 1, 0) with min.y 0 give the reference
    /// point (0.5, 0, 0); if a box collider grows the total to centre (0.5, 1.5, 0) and size (2, 3,
    /// 2), the result is centred (0, 1.5, 0) with that size.
    /// </summary>
    public Bounds NativeClearanceBounds(string prefab)
    {
        var template = Get(prefab);
        var root = template.Root.transform;
        var bounds = template.Bounds;
        // Only colliders that survived Get are seen here: triggers, bush and shrub colliders and
        // colliders that do not block characters were already removed.
        var colliders = template.Root.GetComponentsInChildren<Collider>(true);
        // More than 128 colliders is rejected outright rather than measured.
        if (colliders.Length > QuestSourceColliders)
        {
            throw new InvalidOperationException("Optional scenery collision hierarchy exceeds its bound.");
        }

        foreach (var collider in colliders)
        {
            if (!collider.enabled || collider.isTrigger)
            {
                continue;
            }
            var active = true;
            // A collider counts only if it and every ancestor below the root are activeSelf; the
            // root is skipped because templates are kept inactive.
            for (var node = collider.transform; node != root && node != null; node = node.parent)
            {
                if (!node.gameObject.activeSelf)
                {
                    active = false;
                    break;
                }
            }
            if (!active)
            {
                continue;
            }
            // Maps collider-local points into root-local space, including any scale and rotation
            // between them.
            var matrix = root.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            // Sphere and capsule sizes come from a radius, which only describes the shape under
            // uniform, unsheared scale: the squared lengths of the three axes must agree and their
            // dot products stay near zero, each within 0.0001 of the largest squared length, or
            // the method throws.
            if (collider is SphereCollider || collider is CapsuleCollider)
            {
                var x = matrix.GetColumn(0);
                var y = matrix.GetColumn(1);
                var z = matrix.GetColumn(2);
                var maximumScale = Mathf.Max(x.sqrMagnitude, Mathf.Max(y.sqrMagnitude, z.sqrMagnitude));
                if (maximumScale <= 0f || !float.IsFinite(maximumScale) ||
                    Mathf.Abs(x.sqrMagnitude - y.sqrMagnitude) > maximumScale * 0.0001f ||
                    Mathf.Abs(x.sqrMagnitude - z.sqrMagnitude) > maximumScale * 0.0001f ||
                    Mathf.Abs(Vector3.Dot(x, y)) > maximumScale * 0.0001f ||
                    Mathf.Abs(Vector3.Dot(x, z)) > maximumScale * 0.0001f ||
                    Mathf.Abs(Vector3.Dot(y, z)) > maximumScale * 0.0001f)
                {
                    throw new InvalidOperationException("Optional scenery has an unsupported curved collider scale.");
                }
            }
            Bounds local;
            if (collider is BoxCollider box)
            {
                local = new Bounds(box.center, box.size);
            }
            else if (collider is MeshCollider { sharedMesh: { } mesh })
            {
                local = mesh.bounds;
            }
            else if (collider is SphereCollider sphere)
            {
                local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
            }
            else if (collider is CapsuleCollider capsule)
            {
                var size = Vector3.one * capsule.radius * 2f;
                // The capsule's long axis spans its height, but never less than its diameter.
                size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                local = new Bounds(capsule.center, size);
            }
            else
            {
                // Reached by a mesh collider without a mesh as well as by any other collider type.
                throw new InvalidOperationException("Optional scenery has an unsupported retained collider.");
            }
            // Each of the eight corners is chosen by the bits of corner: bit 0 picks min or max x,
            // bit 1 y, bit 2 z; for instance corner 5 (binary 101) is (+x, -y, +z).
            for (var corner = 0; corner < 8; corner++)
            {
                bounds.Encapsulate(matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            }
        }
        // Rejects NaN or infinite results from extreme transforms before they reach callers.
        if (!float.IsFinite(bounds.center.sqrMagnitude) || !float.IsFinite(bounds.size.sqrMagnitude))
        {
            throw new InvalidOperationException("Optional scenery has invalid complete collision bounds.");
        }
        return new Bounds(
            bounds.center - new Vector3(template.Bounds.center.x, template.Bounds.min.y, template.Bounds.center.z),
            bounds.size);
    }

    /// <summary>
    /// For five ground-cover prefabs, turns each enabled instance-renderer source into a plain
    /// child MeshFilter and MeshRenderer so the static template shows its mesh; other prefabs are
    /// left untouched. Get calls it before the component sweep, while these source components still
    /// exist.
    /// </summary>
    private static void MaterializeRiftClutter(GameObject root, string prefab)
    {
        var required = prefab == "instanced_meadows_grass" || prefab == "instanced_meadows_grass_short" ||
            prefab == "instanced_forest_groundcover_snow" || prefab == "instanced_swamp_grass" ||
            prefab == "instanced_swamp_ormbunke";
        if (!required)
        {
            return;
        }
        var renderers = root.GetComponentsInChildren<InstanceRenderer>(true);
        // Between one and eight instance renderers are accepted; none or more than eight throws.
        if (renderers.Length == 0 || renderers.Length > 8)
        {
            throw new InvalidOperationException("Rift ground-cover instance source unavailable: " + prefab);
        }
        var enabled = 0;
        foreach (var source in renderers)
        {
            if (!source.enabled)
            {
                continue;
            }
            var scale = source.m_scale;
            // Every enabled source needs a mesh with a submesh and a finite scale of at least
            // 0.001 in magnitude on each axis; a material is required only when rendering.
            if (source.m_mesh == null || source.m_mesh.subMeshCount < 1 ||
                (!ServerPresentation.Headless && source.m_material == null) ||
                !float.IsFinite(scale.x) || !float.IsFinite(scale.y) || !float.IsFinite(scale.z) ||
                Mathf.Abs(scale.x) < 0.001f || Mathf.Abs(scale.y) < 0.001f || Mathf.Abs(scale.z) < 0.001f)
            {
                throw new InvalidOperationException("Rift ground-cover instance geometry invalid: " + prefab);
            }
            var item = new GameObject("Beyond static native ground cover");
            // The child sits at the source's own transform and takes the stored scale as its local
            // scale.
            item.transform.SetParent(source.transform, false);
            item.transform.localScale = scale;
            item.AddComponent<MeshFilter>().sharedMesh = source.m_mesh;
            var renderer = item.AddComponent<MeshRenderer>();
            if (!ServerPresentation.Headless)
            {
                renderer.sharedMaterial = source.m_material;
            }
            renderer.shadowCastingMode = source.m_shadowCasting;
            renderer.receiveShadows = true;
            enabled++;
        }
        // A source whose instance renderers are all disabled fails as well.
        if (enabled == 0)
        {
            throw new InvalidOperationException("Rift ground-cover instance renderer disabled: " + prefab);
        }
    }

    /// <summary>Records scenery placement work instead of running it immediately.</summary>
    public Queue<Action> Plan(Action describe)
    {
        // Installs a fresh queue, runs describe and returns whatever Place, PlaceNative,
        // PlaceSocketPiece and Run enqueued; the finally clears _planning even when describe
        // throws. Nested calls throw because a single field holds the queue. Methods that do not
        // check _planning, such as PlaceLandscape or Get itself, still run immediately during
        // planning.
        if (_planning != null) throw new InvalidOperationException("Nested scenery planning.");
        var queue = new Queue<Action>();
        _planning = queue;
        try { describe(); return queue; }
        finally { _planning = null; }
    }

    public void Run(Action work)
    {
        // Outside planning the work runs at once; inside it is queued in call order, interleaved
        // with deferred placements.
        if (_planning != null) _planning.Enqueue(work);
        else work();
    }

    /// <summary>
    /// Removes a material from the owned list and destroys it; a material not in the list is still
    /// destroyed.
    /// </summary>
    public void ReleaseGroundMaterial(Material material)
    {
        _materials.Remove(material);
        UnityEngine.Object.Destroy(material);
    }

    /// <summary>
    /// Returns the cached template for prefab or builds it: resolve the source, clone it under the
    /// hidden root, choose the fuel and wear variants to show, apply Rift and refuge adjustments,
    /// strip behaviour and physics components, filter colliders, swap materials for dry copies,
    /// then measure mesh bounds. Lit variants are cached separately under a ":lit" key. Any failure
    /// destroys the clone and rethrows, so no partly built template is cached.
    /// </summary>
    private Template Get(string prefab, bool lit = false)
    {
        // Only the ground torch and prefabs the Rift asset list calls lamps may be built lit.
        if (lit && prefab != "piece_groundtorch" && !RiftNativeAssets.IsLamp(prefab))
        {
            throw new InvalidOperationException("Lit scenery source is not allowlisted.");
        }
        var key = lit ? prefab + ":lit" : prefab;
        if (_cache.TryGetValue(key, out var cached)) return cached;
        // The limit applies only to new keys; cached templates are still returned after it is
        // reached.
        if (_cache.Count >= 64)
        {
            throw new InvalidOperationException("Beyond static template catalogue exceeded64 entries.");
        }
        // The resolver, when set, is asked first; a null from it falls back to the prefab manager,
        // and a null from both throws.
        var original = _sourceResolver?.Invoke(prefab) ?? PrefabManager.Instance.GetPrefab(prefab) ??
            throw new InvalidOperationException("Beyond scenery prefab unavailable: " + prefab);
        // Dry copies for this template are resolved through this staging scope, and the template
        // enters _cache only inside its Commit callback.
        using var stage = _dry.BeginTemplate();
        var copy = UnityEngine.Object.Instantiate(original, _templates.transform);
        // Remembered for the material-limit diagnostic in the catch block.
        var stagedRenderer = default(Renderer);
        var stagedMaterial = default(Material);
        try
        {
        // The clone's own flag is turned off too, so every later Instantiate of Root yields an
        // inactive object that placement code positions before activating.
        copy.SetActive(false);
        copy.name = "Beyond scenery template " + prefab;

        Vector3? lampAnchor = null;
        var lampColour = new Color(1f, 0.58f, 0.27f);
        // For the ground torch the first point light supplies anchor and colour, active or not,
        // read before fuel variants are switched.
        if (lit && !RiftNativeAssets.IsLamp(prefab))
        {
            foreach (var light in copy.GetComponentsInChildren<Light>(true))
            {
                if (light.type == LightType.Point)
                {
                    // Stored in the clone's local space, so resetting the clone's transform below
                    // does not change it.
                    lampAnchor = copy.transform.InverseTransformPoint(light.transform.position);
                    lampColour = light.color;
                    break;
                }
            }
        }
        // The template root is normalised so Root-local bounds follow the prefab's own hierarchy
        // layout.
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.one;
        // The adapter runs only when rendering; the log line appears the first time it returns
        // true for this instance.
        if (!ServerPresentation.Headless && VpoSceneryAdapter.Restore(copy) && !_vpoRestoreReported)
        {
            _vpoRestoreReported = true;
            BeyondPlugin.Instance?.LoggerForWorld("Beyond static scenery restored exact VPO renderer/material references in owned inactive copies; native rendering and VPO settings are unchanged.");
        }

        if (_preciseDatums)
        {
            // Show only the new state; worn, broken, and wet variants are hidden.
            foreach (var wear in copy.GetComponentsInChildren<WearNTear>(true))
            {
                // Variant objects that are the same object as m_new are left active so the new
                // state is not hidden through its own alias.
                if (wear.m_new == null) continue;
                if (wear.m_worn != null && wear.m_worn != wear.m_new) wear.m_worn.SetActive(false);
                if (wear.m_broken != null && wear.m_broken != wear.m_new) wear.m_broken.SetActive(false);
                if (wear.m_wet != null && wear.m_wet != wear.m_new) wear.m_wet.SetActive(false);
                wear.m_new.SetActive(true);
            }
        }

        if (lit)
        {
            // A fireplace source can contain a complete zero-fuel presentation, a low-fuel
            // presentation, the running presentation, and a high-fuel presentation at once.
            // Show exactly the authored fully fueled presentation so native fire does not stack.
            foreach (var fireplace in copy.GetComponentsInChildren<Fireplace>(true))
            {
                // The low object is hidden only when it is distinct from both the normal and the
                // high object.
                if (fireplace.m_enabledObjectLow != null && fireplace.m_enabledObjectLow != fireplace.m_enabledObject &&
                    fireplace.m_enabledObjectLow != fireplace.m_enabledObjectHigh)
                {
                    fireplace.m_enabledObjectLow.SetActive(false);
                }
                if (fireplace.m_enabledObject != null) fireplace.m_enabledObject.SetActive(true);
                if (fireplace.m_enabledObjectHigh != null) fireplace.m_enabledObjectHigh.SetActive(true);

                // Lamps additionally choose their full-fuel model, hiding distinct half and empty
                // models.
                if (RiftNativeAssets.IsLamp(prefab))
                {
                    if (fireplace.m_halfObject != null && fireplace.m_halfObject != fireplace.m_fullObject)
                    {
                        fireplace.m_halfObject.SetActive(false);
                    }
                    if (fireplace.m_emptyObject != null && fireplace.m_emptyObject != fireplace.m_fullObject)
                    {
                        fireplace.m_emptyObject.SetActive(false);
                    }
                    if (fireplace.m_fullObject != null)
                    {
                        fireplace.m_fullObject.SetActive(true);
                    }
                }
            }
        }
        // For lamps the anchor comes from the first point light on an active path, read after the
        // fuel variants are switched, so a light inside a hidden half or empty model is skipped.
        if (lit && RiftNativeAssets.IsLamp(prefab))
        {
            foreach (var light in copy.GetComponentsInChildren<Light>(true))
            {
                var active = true;
                for (var node = light.transform; node != copy.transform && node != null; node = node.parent)
                {
                    if (!node.gameObject.activeSelf)
                    {
                        active = false;
                        break;
                    }
                }
                if (active && light.type == LightType.Point)
                {
                    lampAnchor = copy.transform.InverseTransformPoint(light.transform.position);
                    lampColour = light.color;
                    break;
                }
            }
        }
        copy.SetActive(false);

        // Rift processing runs only in a catalogue built with a source resolver, and must precede
        // the component sweep because it reads instance-renderer and WearNTear data.
        if (_sourceResolver != null)
        {
            MaterializeRiftClutter(copy, prefab);
            SuppressRiftSnow(copy);
        }
        // Snow-cap removal also reads WearNTear, so it too runs before those components are
        // destroyed.
        if (_refugeWeatherFree) SuppressRefugeSnowCaps(copy);

        // The clone is site scenery only. Native creatures/drops, eggs, wisps, containers,
        // bosses, gates, lifts, beds, particles, and weather behaviours never enter it.
        foreach (var job in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // DestroyImmediate is used because this same call inspects the clone again; a
            // frame-deferred Destroy would leave the components visible to the later
            // GetComponentsInChildren passes.
            UnityEngine.Object.DestroyImmediate(job);
        }
        // Joints go before rigidbodies because a joint requires a rigidbody on its object, which
        // would block removing the body first.
        foreach (var joint in copy.GetComponentsInChildren<Joint>(true))
        {
            UnityEngine.Object.DestroyImmediate(joint);
        }
        foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.DestroyImmediate(body);
        }
        foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true))
        {
            UnityEngine.Object.DestroyImmediate(audio);
        }
        foreach (var light in copy.GetComponentsInChildren<Light>(true))
        {
            UnityEngine.Object.DestroyImmediate(light);
        }
        // Counts flame emitters kept on a lamp; at most four survive.
        var flames = 0;
        foreach (var emitter in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            var keepFireplaceFlame = false;
            // Particles survive only on lit templates when rendering: every emitter of the ground
            // torch is kept, while lamps keep only emitters whose path has no "smoke" node name
            // and no inactive node.
            if (lit && !ServerPresentation.Headless)
            {
                keepFireplaceFlame = true;
                if (RiftNativeAssets.IsLamp(prefab))
                {
                    var smoke = false;
                    var sourceActive = true;
                    for (var node = emitter.transform; node != copy.transform && node != null; node = node.parent)
                    {
                        if (node.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) smoke = true;
                        if (!node.gameObject.activeSelf) sourceActive = false;
                    }
                    // ++flames runs only after both checks pass, so smoke or inactive emitters do
                    // not use up the four slots; the fifth qualifying flame emitter is destroyed.
                    keepFireplaceFlame = !smoke && sourceActive && ++flames <= 4;
                }
            }
            if (!keepFireplaceFlame)
            {
                UnityEngine.Object.DestroyImmediate(emitter);
                continue;
            }
            var main = emitter.main;
            // Kept emitters are capped at 64 particles (QuestSourceLods) and set to loop, prewarm
            // and play on awake, so a placed clone starts with a burning flame.
            main.maxParticles = Math.Min(main.maxParticles, QuestSourceLods);
            main.loop = true;
            main.prewarm = true;
            main.playOnAwake = true;
            main.stopAction = ParticleSystemStopAction.None;
            var collision = emitter.collision;
            collision.enabled = false;
            var trigger = emitter.trigger;
            trigger.enabled = false;
        }
        foreach (var animator in copy.GetComponentsInChildren<Animator>(true))
        {
            UnityEngine.Object.DestroyImmediate(animator);
        }
        // Bushes and shrubs keep no colliders.
        var dynamicObstacle = prefab.StartsWith("Bush", StringComparison.OrdinalIgnoreCase) || prefab.StartsWith("shrub_", StringComparison.OrdinalIgnoreCase) || prefab.StartsWith("AshlandsBush", StringComparison.OrdinalIgnoreCase);
        // Both character layers must exist, since the filter below asks the physics collision
        // matrix about them.
        var characterLayer = LayerMask.NameToLayer("character");
        var characterNetLayer = LayerMask.NameToLayer("character_net");
        if (characterLayer < 0 || characterNetLayer < 0)
            throw new InvalidOperationException("Native character collision layers are unavailable.");
        // A collider stays only if its layer is one of these solid layers and still collides with
        // at least one of the two character layers.
        var solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
        foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
        {
            var layer = collider.gameObject.layer;
            // Example: a collider on a layer outside solidMask, or on a solid layer that ignores
            // both character layers, is treated as non-blocking and removed.
            var characterPhysics = (solidMask & (1 << layer)) == 0 ||
                (Physics.GetIgnoreLayerCollision(layer, characterLayer) && Physics.GetIgnoreLayerCollision(layer, characterNetLayer));
            // Triggers and every collider of bush or shrub prefabs are removed as well.
            if (collider.isTrigger || dynamicObstacle || characterPhysics)
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            else
            {
                // Remaining colliders get a small contact offset of 0.005.
                collider.contactOffset = 0.005f;
            }
        }
        // All nodes move to static_solid only after the collider filter, which needed their
        // authored layers.
        foreach (var transform in copy.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = LayerMask.NameToLayer("static_solid");
        }
        foreach (var lods in copy.GetComponentsInChildren<LODGroup>(true))
        {
            // With fading and crossfade animation off, LOD switches on placed clones are
            // immediate.
            lods.fadeMode = LODFadeMode.None;
            lods.animateCrossFading = false;
        }

        foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
        {
            // Headless renderers are disabled rather than removed, and no materials are copied.
            if (ServerPresentation.Headless)
            {
                renderer.enabled = false;
                continue;
            }
            // Every material is replaced by a dry copy without rain or snow keywords.
            var materials = renderer.sharedMaterials;
            // Null slots stay as they are; each non-null material is resolved to one dry copy per
            // source through the stage.
            for (var index = 0; index < materials.Length; index++)
            {
                var source = materials[index];
                if (source == null) continue;
                    stagedRenderer = renderer;
                    stagedMaterial = source;
                    materials[index] = stage.Resolve(source, CreateDryMaterial);
            }
            // The edited array must be assigned back because sharedMaterials returns a copy.
            renderer.sharedMaterials = materials;
        }

        var measured = false;
        var bounds = default(Bounds);
        // Bounds cover every mesh filter with a mesh, including ones whose renderer is disabled;
        // outside precise mode inactive variants are measured too.
        foreach (var filter in copy.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            if (_preciseDatums)
            {
                var activeVariant = true;
                for (var node = filter.transform; node != copy.transform && node != null; node = node.parent)
                {
                    if (!node.gameObject.activeSelf) { activeVariant = false; break; }
                }
                if (!activeVariant) continue;
            }
            var local = filter.sharedMesh.bounds;
            var matrix = copy.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            for (var corner = 0; corner < 8; corner++)
            {
                var point = matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                // The first corner seeds the bounds so the origin is not included by default.
                if (!measured) { bounds = new Bounds(point, Vector3.zero); measured = true; }
                else bounds.Encapsulate(point);
            }
        }
        // A squared size below 0.01 means the bounds' diagonal is under 0.1, which is rejected as
        // no usable mesh.
        if (!measured || bounds.size.sqrMagnitude < 0.01f)
        {
            throw new InvalidOperationException("Beyond scenery has no usable mesh: " + prefab);
        }
        var template = new Template { Root = copy, Bounds = bounds, LampAnchor = lampAnchor, LampColor = lampColour };
        // The cache entry is added only through the stage's commit, after every step above
        // succeeded.
        stage.Commit(() => _cache.Add(key, template));
        return template;
        }
        catch (Exception error)
        {
            // For material-limit failures, logs the renderer path (at most 32 names, root
            // excluded), the material and the catalogue kind before the clone is destroyed.
            if (error is SceneryMaterialLimitException)
            {
                var path = new List<string>();
                for (var node = stagedRenderer != null ? stagedRenderer.transform : null;
                    node != null && node != copy.transform && path.Count < QuestSourceParticles; node = node.parent)
                {
                    path.Add(node.name);
                }
                path.Reverse();
                // Catalogue kind: Rift when a resolver exists, refuge for the weather-free precise
                // copy, numbered for other precise catalogues, shared otherwise.
                var source = _sourceResolver != null ? "Rift" : _refugeWeatherFree ? "refuge" : _preciseDatums ? "numbered" : "shared";
                Debug.LogError("Beyond scenery material limit: catalogue=" + source + "; prefab=" + key +
                    "; renderer=" + string.Join("/", path) + "; material=" +
                    (stagedMaterial != null ? stagedMaterial.name + "#" + stagedMaterial.GetInstanceID() : "unavailable") +
                    "; template originals=" + stage.DistinctCount + "/" + QuestSourceColliders +
                    "; staged=" + stage.NewCount + "; committed=" + _dry.Count + "/" + QuestSceneColliders +
                    "; templates=" + _cache.Count);
            }
            // Destroyed immediately so a failed clone never lingers under the template root; the
            // exception is rethrown unchanged.
            UnityEngine.Object.DestroyImmediate(copy);
            throw;
        }
    }

    /// <summary>
    /// A copy of a native material with rain and snow keywords disabled.
    /// </summary>
    private Material CreateDryMaterial(Material original)
    {
        // Copies the source, enables GPU instancing and turns off the snow and rain keywords;
        // refuge catalogues also zero the snow and rain properties. If any step throws, the
        // half-made copy is destroyed before rethrowing.
        var dry = new Material(original)
        {
            name = "Beyond dry " + original.name,
            enableInstancing = true
        };
        try
        {
            dry.DisableKeyword("_ADDSNOW_ON");
            dry.DisableKeyword("_ADDRAIN_ON");
            if (_refugeWeatherFree) DryRefugeMaterial(dry);
            return dry;
        }
        catch
        {
            UnityEngine.Object.DestroyImmediate(dry);
            throw;
        }
    }

    /// <summary>
    /// Scales the template to size and stands its bottom centre on ground, turned by yaw; uniform
    /// scales every axis by the height ratio only. Example: base size (2, 4, 1) with size (1, 2, 3)
    /// gives scale (0.5, 0.5, 3), or 0.5 on every axis when uniform. Each divisor is at least 0.1.
    /// During planning the whole call, template building included, is deferred.
    /// </summary>
    public void Place(Transform parent, string prefab, Vector3 ground, Vector3 size, float yaw,
        bool uniform = false, bool warm = false, bool frost = false, bool snow = false, bool lit = false)
    {
        if (_planning != null)
        {
            _planning.Enqueue(() => Place(parent, prefab, ground, size, yaw, uniform, warm, frost, snow, lit));
            return;
        }
        var template = Get(prefab, lit);
        var baseSize = template.Bounds.size;
        var scale = uniform
            ? Vector3.one * (size.y / Mathf.Max(baseSize.y, 0.1f))
            : new Vector3(size.x / Mathf.Max(baseSize.x, 0.1f), size.y / Mathf.Max(baseSize.y, 0.1f), size.z / Mathf.Max(baseSize.z, 0.1f));
        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        item.name = "Beyond static " + prefab;
        var rotation = Quaternion.Euler(0, yaw, 0);
        // Scale the measured bounds, not a unit model's implicit origin.
        var scaledBase = Vector3.Scale(new Vector3(template.Bounds.center.x, template.Bounds.min.y, template.Bounds.center.z), scale);
        item.transform.localScale = scale;
        item.transform.rotation = rotation;
        // Subtracting the rotated, scaled bottom-centre offset puts that point exactly on ground
        // wherever the prefab's pivot lies.
        item.transform.position = ground - rotation * scaledBase;

        if (!ServerPresentation.Headless && (warm || frost || snow))
        {
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var index = 0; index < materials.Length; index++)
                {
                    var source = materials[index];
                    if (source == null) continue;
                    // Precedence is snow, then frost, then warm; each has its own cache keyed by
                    // source material.
                    var cache = snow ? _snow : frost ? _frost : _warm;
                    if (!cache.TryGetValue(source, out var material))
                    {
                        material = new Material(source)
                        {
                            name = "Beyond " + (frost ? "frost " : "warm ") + source.name
                        };
                        // Pigment follows the same precedence, while the name says frost only for
                        // frost copies and warm for the others.
                        var pigment = snow ? new Color(0.94f, 0.97f, 1f, 1f) :
                            frost ? new Color(0.77f, 0.85f, 0.94f, 1f) : new Color(0.92f, 0.67f, 0.43f, 1f);
                        if (material.HasProperty("_Color")) material.color = pigment;
                        // The moss overlay is pointed at the main texture, tinted with the pigment
                        // and set to zero alpha.
                        if (material.HasProperty("_MossTex")) material.SetTexture("_MossTex", material.mainTexture);
                        if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", pigment);
                        if (material.HasProperty("_MossAlpha")) material.SetFloat("_MossAlpha", 0f);
                        // Snow is opt-in and uses Valheim's vertical AddSnow keyword.
                        material.DisableKeyword("_ADDSNOW_ON");
                        material.DisableKeyword("_ADDRAIN_ON");
                        if (snow) material.EnableKeyword("_ADDSNOW_ON");
                        cache.Add(source, material);
                        _materials.Add(material);
                    }
                    materials[index] = material;
                }
                renderer.sharedMaterials = materials;
            }
        }
        // Activated last, after transform and materials are set.
        item.SetActive(true);
    }

    /// <summary>Places a native model so that its top sits at the given point.</summary>
    public void PlaceNativeSurface(Transform parent, string prefab, Vector3 topCenter, float yaw = 0)
    {
        // Subtracts the template height so the bounds' top lands on topCenter; the template is
        // built immediately even while planning, only the placement is deferred.
        var template = Get(prefab);
        PlaceNative(parent, prefab, topCenter - Vector3.up * template.Bounds.size.y, yaw);
    }

    /// <summary>Complete combined bounds of the local client's existing native prefab.</summary>
    public Vector3 NativeDimensions(string prefab) => Get(prefab).Bounds.size;

    /// <summary>
    /// Places the template unscaled with its bounds' bottom centre at baseCenter.
    /// </summary>
    public void PlaceNative(Transform parent, string prefab, Vector3 baseCenter, float yaw = 0)
    {
        if (_planning != null)
        {
            _planning.Enqueue(() => PlaceNative(parent, prefab, baseCenter, yaw));
            return;
        }
        var template = Get(prefab);
        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        item.name = "Beyond authored " + prefab;
        var rotation = Quaternion.Euler(0, yaw, 0);
        item.transform.localScale = Vector3.one;
        item.transform.rotation = rotation;
        item.transform.position = baseCenter - rotation * new Vector3(template.Bounds.center.x, template.Bounds.min.y, template.Bounds.center.z);
        item.SetActive(true);
    }

    /// <summary>The dry black-marble material of a native marble template.</summary>
    public Material MarbleSource()
    {
        // Finds the dry copy by the name CreateDryMaterial gives it, so it relies on templates
        // having dry materials; headless templates have none and this throws. A render queue below
        // 2500 keeps to opaque queues.
        foreach (var renderer in Get("blackmarble_head_big02").Root.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var material in renderer.sharedMaterials)
            {
                if (material != null && material.name == "Beyond dry blackmarble" &&
                    material.HasProperty("_MainTex") && material.renderQueue < 2500)
                {
                    return material;
                }
            }
        }
        throw new InvalidOperationException("Native black marble material unavailable.");
    }

    /// <summary>
    /// An opaque copy of a native rock material that shows the given ground texture.
    /// </summary>
    public Material GroundMaterial(Texture2D texture, int floor)
    {
        // Copies the first opaque Rock_4 renderer material with a main texture slot, sets the
        // given texture at unit tiling and forces opaque blending with depth writes. Floors 1 and
        // 5 and above get their moss overlay neutralised; floors 13 and 14 enable snow. The copy
        // is owned by this instance until ReleaseGroundMaterial or Dispose.
        var rock = Get("Rock_4");
        Material source = null;
        foreach (var renderer in rock.Root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_MainTex") &&
                renderer.sharedMaterial.renderQueue < 2500)
            {
                source = renderer.sharedMaterial;
                break;
            }
        }
        if (source == null)
        {
            throw new InvalidOperationException("Beyond requires a native opaque rock material for numbered-floor ground.");
        }

        var material = new Material(source)
        {
            name = "Beyond opaque ground",
            mainTexture = texture,
            renderQueue = (int)RenderQueue.Geometry
        };
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        if (floor == 1 || floor >= 5)
        {
            // Native moss overlays sample a second rock texture with different UVs, so they
            // are disabled on these floors.
            if (material.HasProperty("_MossTex")) material.SetTexture("_MossTex", texture);
            if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", Color.white);
            if (material.HasProperty("_MossAlpha")) material.SetFloat("_MossAlpha", 0);
            if (material.HasProperty("_MossBlend")) material.SetFloat("_MossBlend", 0);
        }
        if (material.HasProperty("_TriplanarMap")) material.SetFloat("_TriplanarMap", 0);
        material.DisableKeyword("_TRIPLANARMAP_ON");
        // The bump map keeps the rock's normal texture but tiles it 8 times in each direction.
        if (material.HasProperty("_BumpMap")) material.SetTextureScale("_BumpMap", new Vector2(8, 8));
        if (material.HasProperty("_Color")) material.color = Color.white;
        if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0);
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)BlendMode.One);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)BlendMode.Zero);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
        if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0.25f);
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ADDSNOW_ON");
        material.DisableKeyword("_ADDRAIN_ON");
        if (floor is 13 or 14) material.EnableKeyword("_ADDSNOW_ON");
        material.SetOverrideTag("RenderType", "Opaque");
        _materials.Add(material);
        return material;
    }

    /// <summary>
    /// Destroys the generated textures, the template root with every template, and all owned
    /// materials, then clears the lookups that pointed at them. Destroy is frame-deferred, so the
    /// objects disappear at the end of the frame.
    /// </summary>
    public void Dispose()
    {
        DisposeFloorNormal();
        // Also clears _strongSnow; its materials are destroyed through _materials on the next
        // line.
        DisposeSnowAlbedos();
        UnityEngine.Object.Destroy(_templates);
        foreach (var material in _materials) UnityEngine.Object.Destroy(material);
        _materials.Clear();
        _dry.Dispose();
        _warm.Clear();
        _frost.Clear();
        _snow.Clear();
        _luminousPlants.Clear();
        _vistaSnow.Clear();
        _cache.Clear();
    }

    // Landscape ecology support

    public bool TryEcologyAsset(string prefab, bool tree, out string reason)
    {
        // Checks a prefab for landscape use: it must exist in the prefab manager, fit in the
        // catalogue, build a template with usable proportions and yield instance parts with
        // supported shaders. Expected failures come back as false with a reason; other exceptions
        // propagate. A template built here stays cached even when the prefab is rejected.
        reason = "";
        if (PrefabManager.Instance.GetPrefab(prefab) == null)
        {
            reason = "unavailable";
            return false;
        }
        // Refuses a new prefab once 58 templates exist, keeping six of the 64 slots free for other
        // callers.
        if (!_cache.ContainsKey(prefab) && _cache.Count >= 58)
        {
            reason = "catalogue headroom";
            return false;
        }
        try
        {
            var bounds = Get(prefab).Bounds;
            // Height must be at least 0.5; trees also need a height of at least 0.65 of their
            // wider side, so a tree 4 wide must be 2.6 tall.
            if (!float.IsFinite(bounds.size.x + bounds.size.y + bounds.size.z) || bounds.size.y < 0.5f ||
                (tree && bounds.size.y < Math.Max(bounds.size.x, bounds.size.z) * 0.65f))
            {
                reason = "unsuitable static proportions";
                return false;
            }
            // Length 10 only serves to produce parts, whose transforms are not used here; in
            // headless mode the list is empty and the shader loop is skipped.
            LandscapeInstances(prefab, 10f, out var parts);
            foreach (var part in parts)
            {
                // With the null graphics device only a missing shader fails, since shader support
                // is not checked there.
                if (part.Material.shader == null ||
                    (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null &&
                     !part.Material.shader.isSupported))
                {
                    reason = "unsupported native material";
                    return false;
                }
            }
            return true;
        }
        catch (InvalidOperationException error) when (error.Message.StartsWith(
            "Beyond scenery has no usable mesh:", StringComparison.Ordinal) ||
            error.Message.StartsWith("No static landscape instances available:", StringComparison.Ordinal))
        {
            // Only the two known message prefixes become reasons; other invalid-operation errors
            // propagate.
            reason = error.Message;
            return false;
        }
        catch (SceneryMaterialLimitException)
        {
            reason = "material safety limit";
            return false;
        }
    }

    /// <summary>Template bounds scaled so that the longest side matches the given length.</summary>
    public Bounds LandscapeBounds(string prefab, float length)
    {
        // Example: size (2, 5, 1) with length 10 gives scale 2, so size (4, 10, 2) and a centre
        // doubled as well.
        var template = Get(prefab);
        var scale = length / Mathf.Max(0.1f, Mathf.Max(template.Bounds.size.y,
            Mathf.Max(template.Bounds.size.x, template.Bounds.size.z)));
        return new Bounds(template.Bounds.center * scale, template.Bounds.size * scale);
    }

    /// <summary>Local bounds of a native piece's snap points.</summary>
    public bool TryPieceSockets(string prefab, out Bounds bounds)
    {
        // Reads snap points from the live prefab, not the template, and returns their bounds in
        // the prefab root's local space; pieces with fewer than two or more than 64 snap points
        // are refused.
        bounds = default;
        var source = PrefabManager.Instance.GetPrefab(prefab);
        var piece = source != null ? source.GetComponent<Piece>() : null;
        if (piece == null) return false;
        var sockets = new List<Transform>();
        piece.GetSnapPoints(sockets);
        if (sockets.Count < 2 || sockets.Count > 64) return false;
        var first = true;
        foreach (var socket in sockets)
        {
            var point = source.transform.InverseTransformPoint(socket.position);
            if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
            else bounds.Encapsulate(point);
        }
        return true;
    }

    public void PlaceAtLowerSockets(Transform parent, string prefab, Vector3 datum, float yaw = 0, bool snow = false)
    {
        // Puts the bottom centre of the socket bounds on datum, so the piece's lowest snap points
        // sit at that height.
        if (!TryPieceSockets(prefab, out var sockets))
        {
            throw new InvalidOperationException("Native piece has no audited sockets: " + prefab);
        }
        PlaceSocketPiece(parent, prefab, datum, new Vector3(sockets.center.x, sockets.min.y, sockets.center.z),
            Quaternion.Euler(0, yaw, 0), snow);
    }

    /// <summary>Measures a native 45-degree roof piece from its snap points.</summary>
    public bool TryRoof45Profile(string prefab, out RoofProfile profile)
    {
        // Averages snap points within 0.02 of the lowest height as the eave and those within 0.02
        // of the highest as the ridge; run and rise between them must each be 1.8 to 2.2, which
        // keeps the slope near 45 degrees, and the spread across the slope must also be 1.8 to
        // 2.2.
        profile = default;
        var source = PrefabManager.Instance.GetPrefab(prefab);
        var piece = source != null ? source.GetComponent<Piece>() : null;
        if (piece == null) return false;
        var sockets = new List<Transform>();
        piece.GetSnapPoints(sockets);
        if (sockets.Count < 4 || sockets.Count > 32) return false;
        var points = new List<Vector3>();
        var lowest = float.MaxValue;
        var highest = float.MinValue;
        foreach (var socket in sockets)
        {
            var point = source.transform.InverseTransformPoint(socket.position);
            points.Add(point);
            lowest = Math.Min(lowest, point.y);
            highest = Math.Max(highest, point.y);
        }
        var eave = Vector3.zero;
        var ridge = Vector3.zero;
        var eaveCount = 0;
        var ridgeCount = 0;
        foreach (var point in points)
        {
            if (Math.Abs(point.y - lowest) < 0.02f) { eave += point; eaveCount++; }
            if (Math.Abs(point.y - highest) < 0.02f) { ridge += point; ridgeCount++; }
        }
        if (eaveCount < 2 || ridgeCount < 2) return false;
        eave /= eaveCount;
        ridge /= ridgeCount;
        // Example: eave points (±1, 0, 0) and ridge points (±1, 2, 2) average to (0, 0, 0) and (0,
        // 2, 2), giving run 2, rise 2 and direction (0, 0, 1).
        var slope = ridge - eave;
        var direction = new Vector3(slope.x, 0, slope.z);
        var run = direction.magnitude;
        var rise = slope.y;
        if (run < 1.8f || run > 2.2f || rise < 1.8f || rise > 2.2f) return false;
        direction /= run;
        // Across is horizontal and perpendicular to the slope: for direction (0, 0, 1) it is (1,
        // 0, 0), so the example's points spread from -1 to 1, a width of 2.
        var across = Vector3.Cross(Vector3.up, direction);
        var minimum = float.MaxValue;
        var maximum = float.MinValue;
        foreach (var point in points)
        {
            var offset = Vector3.Dot(point, across);
            minimum = Math.Min(minimum, offset);
            maximum = Math.Max(maximum, offset);
        }
        if (maximum - minimum < 1.8f || maximum - minimum > 2.2f) return false;
        profile = new RoofProfile(eave, direction, run, rise, maximum - minimum);
        return true;
    }

    /// <summary>
    /// Places the template unscaled so the source socket, given in template-local space, lands on
    /// targetSocket after rotation; snow applies the strong snow crown to the placed copy only.
    /// </summary>
    public void PlaceSocketPiece(Transform parent, string prefab, Vector3 targetSocket, Vector3 sourceSocket,
        Quaternion rotation, bool snow = false)
    {
        if (_planning != null)
        {
            _planning.Enqueue(() => PlaceSocketPiece(parent, prefab, targetSocket, sourceSocket, rotation, snow));
            return;
        }
        var item = UnityEngine.Object.Instantiate(Get(prefab).Root, parent);
        item.name = "Beyond socket-authored " + prefab;
        item.transform.localScale = Vector3.one;
        item.transform.rotation = rotation;
        item.transform.position = targetSocket - rotation * sourceSocket;
        if (snow) ApplySnowCrown(item, true);
        item.SetActive(true);
    }

    /// <summary>
    /// Instance every enabled native renderer submesh with its Root-local transform, preserving
    /// multi-material trees/bushes and species geometry without cloning hundreds of GameObjects.
    /// </summary>
    public void LandscapeInstances(string prefab, float length, out List<LandscapePart> parts)
    {
        // Produces one draw part per submesh of each enabled, active mesh renderer, with a matrix
        // that maps template-local vertices so the bounds' bottom centre sits at the origin and
        // the longest side equals length.
        var template = Get(prefab);
        // Stops before the root, which is always inactive as a template.
        bool Active(Transform node)
        {
            for (var item = node; item != template.Root.transform && item != null; item = item.parent)
                if (!item.gameObject.activeSelf) return false;
            return true;
        }
        // Of each active LOD group only the selected level is instanced.
        parts = new List<LandscapePart>();
        // Headless returns the empty list before the empty check, so no exception is thrown there.
        if (ServerPresentation.Headless) return;
        var lodRenderers = new HashSet<Renderer>();
        var selectedLodRenderers = new HashSet<Renderer>();
        foreach (var lods in template.Root.GetComponentsInChildren<LODGroup>(true))
        {
            if (!Active(lods.transform)) continue;
            var levels = lods.GetLODs();
            foreach (var lod in levels)
            {
                foreach (var renderer in lod.renderers)
                {
                    if (renderer != null) lodRenderers.Add(renderer);
                }
            }
            // Levels are scanned from the last toward LOD 0; the first level with at least one
            // active mesh renderer that has a mesh is selected, so the lowest-detail usable level
            // is chosen.
            for (var level = levels.Length - 1; level >= 0; level--)
            {
                var selected = false;
                foreach (var renderer in levels[level].renderers)
                {
                    if (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>()?.sharedMesh != null && Active(renderer.transform))
                    {
                        selectedLodRenderers.Add(renderer);
                        selected = true;
                    }
                }
                if (selected) break;
            }
        }
        var scale = length / Mathf.Max(0.1f, Mathf.Max(template.Bounds.size.y,
            Mathf.Max(template.Bounds.size.x, template.Bounds.size.z)));
        var bottom = new Vector3(template.Bounds.center.x, template.Bounds.min.y, template.Bounds.center.z);
        foreach (var filter in template.Root.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            var mesh = filter.sharedMesh;
            if (mesh == null || renderer == null || !renderer.enabled || !Active(filter.transform)) continue;
            // Renderers listed in a group but not selected are skipped; renderers outside every
            // group are always used.
            if (lodRenderers.Contains(renderer) && !selectedLodRenderers.Contains(renderer)) continue;
            // Read right to left: into root-local space, shift the bottom centre to the origin,
            // then scale uniformly. Example: bounds 2 × 8 × 3 with length 4 give scale 0.5.
            var matrix = Matrix4x4.Scale(Vector3.one * scale) * Matrix4x4.Translate(-bottom) *
                template.Root.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            var materials = renderer.sharedMaterials;
            // Submeshes beyond the material count, and null material slots, are dropped.
            for (var submesh = 0; submesh < Math.Min(mesh.subMeshCount, materials.Length); submesh++)
            {
                if (materials[submesh] != null)
                {
                    parts.Add(new LandscapePart(mesh, materials[submesh], submesh, matrix));
                }
            }
        }
        if (parts.Count == 0) throw new InvalidOperationException("No static landscape instances available: " + prefab);
    }

    /// <summary>
    /// Eave is the averaged lowest snap point in prefab-local space, Direction the unit horizontal
    /// slope direction, Run and Rise the horizontal and vertical distance from eave to ridge, Width
    /// the spread across the slope.
    /// </summary>
    internal readonly struct RoofProfile
    {
        public readonly Vector3 Eave;
        public readonly Vector3 Direction;
        public readonly float Run;
        public readonly float Rise;
        public readonly float Width;
        public RoofProfile(Vector3 eave, Vector3 direction, float run, float rise, float width)
        {
            Eave = eave; Direction = direction; Run = run; Rise = rise; Width = width;
        }
    }

    /// <summary>
    /// Transform is template-local, already shifted to the bottom centre and scaled; it carries no
    /// world placement.
    /// </summary>
    internal readonly struct LandscapePart
    {
        public readonly Mesh Mesh;
        public readonly Material Material;
        public readonly int Submesh;
        public readonly Matrix4x4 Transform;
        public LandscapePart(Mesh mesh, Material material, int submesh, Matrix4x4 transform)
        {
            Mesh = mesh; Material = material; Submesh = submesh; Transform = transform;
        }
    }

    /// <summary>
    /// Copies the first opaque, textured Rock_4 material with a usable shader and makes it opaque
    /// with depth writes. Paths get an earthy tint and no moss; moss ground keeps the overlay with
    /// a green tint. The result is owned by this instance.
    /// </summary>
    public Material ForestGroundMaterial(bool path)
    {
        Material source = null;
        foreach (var renderer in Get("Rock_4").Root.GetComponentsInChildren<MeshRenderer>(true))
        {
            var material = renderer.sharedMaterial;
            if (material != null && material.HasProperty("_MainTex") && material.mainTexture != null &&
                material.renderQueue < 2500 && (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                material.shader.isSupported))
            {
                source = material;
                break;
            }
        }
        if (source == null) throw new InvalidOperationException("Landscape preview requires an opaque textured native rock material.");
        var ground = new Material(source)
        {
            name = path ? "Beyond forest earth path" : "Beyond forest moss ground",
            renderQueue = (int)RenderQueue.Geometry,
        };
        // A moss ground keeps the native moss overlay; a path disables it.
        if (ground.HasProperty("_Color")) ground.color = path ? new Color(0.65f, 0.52f, 0.36f, 1) : new Color(0.66f, 0.72f, 0.54f, 1);
        if (ground.HasProperty("_MossColor")) ground.SetColor("_MossColor", path ? new Color(0.5f, 0.4f, 0.27f, 1) : new Color(0.4f, 0.52f, 0.25f, 1));
        if (path && ground.HasProperty("_MossAlpha")) ground.SetFloat("_MossAlpha", 0f);
        if (path && ground.HasProperty("_MossBlend")) ground.SetFloat("_MossBlend", 0f);
        if (ground.HasProperty("_TriplanarMap")) ground.SetFloat("_TriplanarMap", 0f);
        ground.DisableKeyword("_TRIPLANARMAP_ON");
        if (ground.HasProperty("_Mode")) ground.SetFloat("_Mode", 0f);
        if (ground.HasProperty("_SrcBlend")) ground.SetInt("_SrcBlend", (int)BlendMode.One);
        if (ground.HasProperty("_DstBlend")) ground.SetInt("_DstBlend", (int)BlendMode.Zero);
        if (ground.HasProperty("_ZWrite")) ground.SetInt("_ZWrite", 1);
        if (ground.HasProperty("_Cutoff")) ground.SetFloat("_Cutoff", 0f);
        ground.SetOverrideTag("RenderType", "Opaque");
        foreach (var key in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON",
            "LOD_FADE_CROSSFADE", "_ADDSNOW_ON", "_ADDRAIN_ON" })
        {
            ground.DisableKeyword(key);
        }
        _materials.Add(ground);
        return ground;
    }

    /// <summary>Only original local native meadow, coast, mountain, ash, and snow samples.</summary>
    public Material ShowcaseGroundMaterial(int section, bool path)
    {
        // Starts from an owned forest ground copy, then takes textures from the first listed rock
        // prefab that exists and from terrain layers whose names match the section; later sources
        // overwrite earlier ones. Section 1 gets full moss, section 4 snow, and any number other
        // than 1 to 4 uses the ash tint and ash layers.
        var ground = ForestGroundMaterial(path);
        Color tint;
        // Tints: 1 dark olive, 2 sand, 3 grey, 4 near white, anything else ash brown.
        switch (section) { case 1: tint = new Color(0.29f, 0.32f, 0.16f); break; case 2: tint = new Color(0.86f, 0.65f, 0.37f); break; case 3: tint = new Color(0.39f, 0.4f, 0.43f); break; case 4: tint = new Color(0.93f, 0.97f, 1f); break; default: tint = new Color(0.24f, 0.2f, 0.2f); break; }
        var names = section switch { 2 => new[] { "Rock_7", "rock4_coast" }, 3 => new[] { "Rock_3" }, 4 => new[] { "rock1_mountain" }, 5 => new[] { "rock4_ashlands_frac", "Rock_3" }, _ => new[] { "Rock_4" } };
        // Only the first name with an existing prefab is tried; the trailing break ends the loop
        // whether or not a matching material was found there.
        foreach (var name in names)
        {
            if (PrefabManager.Instance.GetPrefab(name) == null) continue;
            foreach (var renderer in Get(name).Root.GetComponentsInChildren<MeshRenderer>(true))
            {
                var source = renderer.sharedMaterial;
                if (source != null && source.HasProperty("_MainTex") && source.mainTexture != null && source.renderQueue < 2500)
                {
                    ground.mainTexture = source.mainTexture;
                    if (ground.HasProperty("_BumpMap") && source.HasProperty("_BumpMap")) ground.SetTexture("_BumpMap", source.GetTexture("_BumpMap"));
                    break;
                }
            }
            break;
        }
        // Use terrain layer textures whose names match the section.
        var heightmap = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true);
        if (heightmap?.m_material != null)
        {
            // Lowercase name tokens that select terrain layer textures for each section.
            var layers = section switch { 1 => new[] { "mud", "swamp" }, 2 => new[] { "sand" }, 3 => new[] { "cliff", "rock" }, 4 => new[] { "snow" }, _ => new[] { "ashland", "ashlands", "ash_" } };
            Texture albedo = null, normal = null;
            // The first normal-like and first albedo-like matching textures win; masks and height
            // maps are ignored. A texture counts as normal when its property or name mentions
            // normal or bump, or its name ends in _n.
            foreach (var property in heightmap.m_material.GetTexturePropertyNames())
            {
                var texture = heightmap.m_material.GetTexture(property);
                if (!(texture is Texture2D)) continue;
                var name = texture.name.ToLowerInvariant();
                var wanted = false;
                foreach (var token in layers) if (name.Contains(token)) wanted = true;
                if (!wanted || name.Contains("mask") || name.Contains("height")) continue;
                var role = (property + " " + name).ToLowerInvariant();
                if (role.Contains("normal") || role.Contains("bump") || name.EndsWith("_n", StringComparison.Ordinal)) normal ??= texture;
                else albedo ??= texture;
            }
            if (albedo != null) ground.mainTexture = albedo;
            if (normal != null && ground.HasProperty("_BumpMap")) ground.SetTexture("_BumpMap", normal);
        }
        ground.name = "Beyond showcase " + section + (path ? " path" : " ground");
        // Paths blend the tint toward brown by 16 percent, or 8 percent on the snow section.
        if (ground.HasProperty("_Color")) ground.color = path ? Color.Lerp(tint, new Color(0.56f, 0.45f, 0.32f), section == 4 ? 0.08f : 0.16f) : tint;
        if (ground.HasProperty("_MossAlpha")) ground.SetFloat("_MossAlpha", section == 1 ? 1f : 0f);
        if (ground.HasProperty("_MossBlend")) ground.SetFloat("_MossBlend", section == 1 ? 1f : 0f);
        if (ground.HasProperty("_MossColor")) ground.SetColor("_MossColor", section == 1 ? new Color(0.24f, 0.31f, 0.09f) : tint);
        if (section == 4) ground.EnableKeyword("_ADDSNOW_ON");
        return ground;
    }

    /// <summary>
    /// Returns the first Rock_3 mesh with a material and a matrix that centres the template bounds
    /// at the origin and scales the longest side to 1; unlike LandscapeInstances it centres on the
    /// bounds' middle, not the bottom.
    /// </summary>
    public void LandscapeDebris(out Mesh mesh, out Material material, out Matrix4x4 native)
    {
        var template = Get("Rock_3");
        foreach (var filter in template.Root.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            if (filter.sharedMesh == null || renderer?.sharedMaterial == null) continue;
            mesh = filter.sharedMesh; material = renderer.sharedMaterial;
            var scale = 1f / Mathf.Max(0.1f, Mathf.Max(template.Bounds.size.x, Mathf.Max(template.Bounds.size.y, template.Bounds.size.z)));
            native = Matrix4x4.Scale(Vector3.one * scale) * Matrix4x4.Translate(-template.Bounds.center) *
                template.Root.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            return;
        }
        throw new InvalidOperationException("Native small-rock clutter mesh unavailable.");
    }

    /// <summary>
    /// Scales a template so its longest side equals length, tilts it to normal and yaw, lowers it
    /// onto the lowest sampled ground around center and optionally swaps in snow or glowing
    /// materials. It ignores planning and runs at once, returning the activated clone.
    /// </summary>
    public GameObject PlaceLandscape(Transform parent, string prefab, Vector3 center, float length,
        float yaw, Vector3 normal, bool fallen, float burial, Func<float, float, float> height,
        bool luminous = false, bool snow = false, Color? glowColor = null, bool rooted = false,
        float contactRadius = 0f)
    {
        var template = Get(prefab);
        var bounds = template.Bounds;
        var scale = length / Mathf.Max(0.1f, Mathf.Max(bounds.size.y, Mathf.Max(bounds.size.x, bounds.size.z)));
        // Only tall pieces fall: height over 1.3 times the wider side; they turn 90 degrees about
        // z.
        var fall = fallen && bounds.size.y > Mathf.Max(bounds.size.x, bounds.size.z) * 1.3f
            ? Quaternion.Euler(0, 0, 90) : Quaternion.identity;
        // Applied right to left: fall, then yaw about vertical, then tilt from up to normal.
        var rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0, yaw, 0) * fall;
        var envelope = default(Bounds);
        var found = true;
        // envelope is the rotated, scaled box around the bounds' centre; its min.y is how far the
        // lowest corner reaches below that centre.
        for (var corner = 0; corner < 8; corner++)
        {
            var point = rotation * Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1,
                (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)) * scale;
            if (found) { envelope = new Bounds(point, Vector3.zero); found = false; }
            else envelope.Encapsulate(point);
        }
        var ground = height(center.x, center.z);
        // Ground is the minimum of the centre height and eight samples at 45-degree steps;
        // non-rooted pieces sample an ellipse set by the envelope's half-widths, rooted ones a
        // circle of sampleRadius.
        for (var step = 0; step < 8; step++)
        {
            var angle = step * Mathf.PI / 4f;
            // contactRadius wins when positive; precise rooted pieces use 0.9 of the smaller
            // half-width but at least 1.1; otherwise 0.045 of length clamped to 0.3..1.25, so
            // length 20 gives 0.9. The value matters only for rooted pieces.
            var sampleRadius = contactRadius > 0f ? contactRadius :
                rooted && _preciseDatums
                ? Math.Max(1.1f, Math.Min(envelope.extents.x, envelope.extents.z) * 0.9f)
                : Mathf.Clamp(length * 0.045f, 0.3f, 1.25f);
            ground = Mathf.Min(ground, height(center.x + Mathf.Cos(angle) * (rooted ? sampleRadius : envelope.extents.x),
                center.z + Mathf.Sin(angle) * (rooted ? sampleRadius : envelope.extents.z)));
        }
        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        item.name = "Beyond landscape " + prefab;
        item.transform.localScale = Vector3.one * scale;
        item.transform.rotation = rotation;
        // Precise rooted pieces put their pivot at ground plus the prefab's native vegetation
        // offset minus burial. Every other piece moves its rotated, scaled bounds centre to ground
        // - burial - envelope.min.y, which lands its lowest corner at ground - burial.
        if (rooted && _preciseDatums)
        {
            // Rooted species use the native vegetation ground offset of their prefab.
            var offset = 0f;
            if (ZoneSystem.instance != null)
            {
                foreach (var vegetation in ZoneSystem.instance.m_vegetation)
                {
                    if (vegetation.m_prefab != null && vegetation.m_prefab.name == prefab)
                    {
                        offset = vegetation.m_groundOffset;
                        break;
                    }
                }
            }
            item.transform.position = new Vector3(center.x, ground + offset - burial, center.z);
        }
        else item.transform.position = new Vector3(center.x, ground - burial - envelope.min.y, center.z) - rotation * (bounds.center * scale);
        if (snow && !ServerPresentation.Headless)
        {
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var index = 0; index < materials.Length; index++)
                {
                    var source = materials[index];
                    if (source == null) continue;
                    if (!_snow.TryGetValue(source, out var material))
                    {
                        // This copy keeps the source colour and only enables the snow keyword.
                        material = new Material(source) { name = "Beyond snow-covered " + source.name };
                        // Landscape snow uses the native vertical snow keyword.
                        material.EnableKeyword("_ADDSNOW_ON");
                        _snow.Add(source, material);
                        _materials.Add(material);
                    }
                    materials[index] = material;
                }
                renderer.sharedMaterials = materials;
            }
        }
        if (luminous && !ServerPresentation.Headless)
        {
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var index = 0; index < materials.Length; index++)
                {
                    var source = materials[index];
                    // Materials without an emission colour are left unchanged.
                    if (source == null || !source.HasProperty("_EmissionColor")) continue;
                    // The default glow is a cyan blue; emission is set to the glow times 1.4.
                    var glow = glowColor ?? new Color(0.25f, 0.75f, 1f);
                    var cacheKey = (source, glow);
                    if (!_luminousPlants.TryGetValue(cacheKey, out var material))
                    {
                        // At most 24 distinct source and colour pairs exist; a new pair beyond
                        // that throws.
                        if (_luminousPlants.Count >= 24)
                        {
                            throw new InvalidOperationException("Landscape luminous material budget exceeded.");
                        }
                        material = new Material(source) { name = "Beyond luminous plant " + source.name };
                        material.SetColor("_EmissionColor", glow * 1.4f);
                        material.EnableKeyword("_EMISSION");
                        _luminousPlants.Add(cacheKey, material);
                        _materials.Add(material);
                    }
                    materials[index] = material;
                }
                renderer.sharedMaterials = materials;
            }
        }
        item.SetActive(true);
        return item;
    }

    // Numbered second/third building-catalogue support

    /// <summary>
    /// Aligns a native landscape template's foot with an absolute numbered-floor ground height.
    /// Rooted specimens use their vegetation ground offset; others rest on the sampled ground.
    /// </summary>
    public GameObject PlaceNumberedNatural(
        Transform parent,
        string prefab,
        Vector3 origin,
        int floor,
        float x,
        float z,
        float length,
        float yaw,
        bool fallen,
        bool rooted,
        bool slab = false)
    {
        // Like PlaceLandscape but on numbered floors: ground height comes from
        // TerrainContact.Range for the floor at (x, z), positions are relative to origin, there is
        // no tilt toward a normal, and slab squashes the height to 0.48. Each piece is sunk by a
        // rim allowance below that height.
        var template = Get(prefab);
        var bounds = template.Bounds;
        var scale = length / Mathf.Max(0.1f, Mathf.Max(bounds.size.y, Mathf.Max(bounds.size.x, bounds.size.z)));
        var fall = fallen && bounds.size.y > Mathf.Max(bounds.size.x, bounds.size.z) * 1.3f
            ? Quaternion.Euler(0, 0, 90) : Quaternion.identity;
        var scale3 = new Vector3(scale, scale * (slab ? 0.48f : 1f), scale);

        // Yaw is left out here because it turns about the vertical and changes no heights; the
        // unrotated half-widths go to the terrain query together with yaw.
        var envelope = default(Bounds);
        var found = true;
        for (var corner = 0; corner < 8; corner++)
        {
            var point = fall * Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1,
                (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
            point = Vector3.Scale(point, scale3);
            if (found) { envelope = new Bounds(point, Vector3.zero); found = false; }
            else envelope.Encapsulate(point);
        }

        // Length 20 gives 0.9; the clamp keeps the radius within 0.55 to 1.2.
        var sampleRadius = Mathf.Clamp(length * 0.045f, 0.55f, 1.2f);
        // Item1 of the result serves as ground height. The allowance that follows is max(0.38,
        // 0.035 × length) for rooted pieces, 0.35 for fallen ones and otherwise max(0.25, 0.24 ×
        // envelope height); a rooted piece of length 20 sinks 0.7.
        var nativeTerrain = Beyond.Core.TerrainContact.Range(floor, x, z,
            rooted ? sampleRadius : envelope.extents.x,
            rooted ? sampleRadius : envelope.extents.z, yaw);
        // Sink each specimen slightly into the ground.
        var lowRimAllowance = rooted
            ? Mathf.Max(0.38f, length * 0.035f)
            : fallen ? 0.35f : Mathf.Max(0.25f, envelope.size.y * 0.24f);

        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        item.name = "Beyond grounded numbered " + prefab;
        var rotation = Quaternion.Euler(0, yaw, 0);
        item.transform.rotation = rotation * fall;
        // Matches scale3, so the envelope above describes the placed clone.
        item.transform.localScale = slab ? new Vector3(scale, scale * 0.48f, scale) : Vector3.one * scale;

        // Rooted pieces use the native vegetation ground offset when ZoneSystem lists the prefab,
        // else zero.
        if (rooted)
        {
            var offset = 0f;
            if (ZoneSystem.instance != null)
            {
                foreach (var vegetation in ZoneSystem.instance.m_vegetation)
                {
                    if (vegetation.m_prefab != null && vegetation.m_prefab.name == prefab)
                    {
                        offset = vegetation.m_groundOffset;
                        break;
                    }
                }
            }
            item.transform.position = origin + new Vector3(x,
                (float)nativeTerrain.Item1 + offset - lowRimAllowance, z);
        }
        else
        {
            // Non-rooted pieces shift by the fallen, scaled bounds centre so the envelope bottom
            // sits at ground minus the allowance.
            var scaledBase = Vector3.Scale(fall * (bounds.center * scale),
                slab ? new Vector3(1, 0.48f, 1) : Vector3.one);
            item.transform.position = origin + new Vector3(x,
                (float)nativeTerrain.Item1 - lowRimAllowance - envelope.min.y, z) - rotation * scaledBase;
        }
        item.SetActive(true);
        return item;
    }

    /// <summary>
    /// A native beam stretched between two points along the vertical span of its snap points.
    /// </summary>
    public void PlaceNumberedBeam(Transform parent, string prefab, Vector3 from, Vector3 to, bool snow)
    {
        // Stretches the piece along its local up axis so the vertical span of its snap points
        // equals the distance from from to to, turns that axis toward to and puts the bottom
        // centre of the sockets on from. Example: socket span 2 and distance 3 give y scale 1.5.
        // Distances outside 0.1 to 12 throw.
        if (!TryPieceSockets(prefab, out var local) || local.size.y < 0.1f)
        {
            throw new InvalidOperationException("Numbered beam has no vertical native sockets: " + prefab);
        }
        var template = Get(prefab);
        var length = (to - from).magnitude;
        if (length < 0.1f || length > 12f) throw new InvalidOperationException("Numbered beam length outside authored bounds.");
        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        item.name = "Beyond supported timber " + prefab;
        var scale = new Vector3(1f, length / local.size.y, 1f);
        var rotation = Quaternion.FromToRotation(Vector3.up, (to - from) / length);
        item.transform.localScale = scale;
        item.transform.rotation = rotation;
        item.transform.position = from - rotation * Vector3.Scale(
            new Vector3(local.center.x, local.min.y, local.center.z), scale);
        if (snow) ApplySnowCrown(item, true);
        item.SetActive(true);
    }

    /// <summary>
    /// A painted ground texture over the native rock material with a flat normal map.
    /// </summary>
    public Material PaintedFloorMaterial(Texture2D texture)
    {
        if (_floorFlatNormal == null)
        {
            // The 1×1 linear texture encodes a normal pointing straight out of the surface; Apply
            // with true frees its CPU copy after upload.
            _floorFlatNormal = new Texture2D(1, 1, TextureFormat.RGBA32, false, true)
            {
                name = "Beyond numbered flat normal"
            };
            // A neutral flat normal.
            _floorFlatNormal.SetPixel(0, 0, new Color(128f / 255f, 128f / 255f, 1f, 128f / 255f));
            _floorFlatNormal.Apply(false, true);
        }
        // Built on the path variant of ForestGroundMaterial, so the result is already opaque and
        // in the owned list.
        var material = ForestGroundMaterial(true);
        material.name = "Beyond opaque softly painted numbered earth";
        material.mainTexture = texture;
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        if (material.HasProperty("_Color")) material.color = Color.white;
        // Normal maps become flat and moss textures use the painted texture.
        foreach (var property in material.GetTexturePropertyNames())
        {
            // Every texture slot is reset to unit tiling; normal and bump slots get the flat
            // texture, moss slots the painted one, others keep their texture.
            if (property.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                property.IndexOf("bump", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                material.SetTexture(property, _floorFlatNormal);
            }
            else if (property.IndexOf("moss", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                material.SetTexture(property, texture);
            }
            material.SetTextureScale(property, Vector2.one);
        }
        if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", Color.white);
        // Moss, gloss, bump strength and metallic are zeroed where present.
        foreach (var flattened in new[] { "_MossAlpha", "_MossBlend", "_Glossiness", "_BumpScale", "_Metallic" })
        {
            if (material.HasProperty(flattened)) material.SetFloat(flattened, 0f);
        }
        return material;
    }

    private void DisposeFloorNormal()
    {
        if (_floorFlatNormal != null) UnityEngine.Object.Destroy(_floorFlatNormal);
        _floorFlatNormal = null;
    }

    /// <summary>Gives a placed item a weathered sandstone tint.</summary>
    public void ApplySandstone(GameObject item)
    {
        // Headless does nothing. The _warm cache is shared with Place's warm tint, so a source
        // already warmed by Place keeps that copy instead of a sandstone one, and the reverse.
        if (ServerPresentation.Headless) return;
        foreach (var renderer in item.GetComponentsInChildren<MeshRenderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (var index = 0; index < materials.Length; index++)
            {
                var source = materials[index];
                if (source == null) continue;
                if (!_warm.TryGetValue(source, out var material))
                {
                    material = new Material(source) { name = "Beyond weathered sandstone" };
                    if (material.HasProperty("_Color")) material.color = new Color(0.93f, 0.78f, 0.58f);
                    if (material.HasProperty("_MossTex")) material.SetTexture("_MossTex", source.mainTexture);
                    if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", new Color(0.93f, 0.78f, 0.58f));
                    foreach (var property in new[] { "_MossAlpha", "_MossBlend" })
                    {
                        if (material.HasProperty(property)) material.SetFloat(property, 0f);
                    }
                    _warm.Add(source, material);
                    _materials.Add(material);
                }
                materials[index] = material;
            }
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Reports the current quest totals against the scene budget and the largest clone so far.
    /// </summary>
    internal string QuestModelDiagnostics => "quest native models " + _questModelCount + "/" +
        QuestSceneModels + "; cloned nodes " + _questModelNodes + "/" + QuestSceneNodes +
        "; renderers " + _questModelRenderers + "/" + QuestSceneRenderers + "; colliders " +
        _questModelColliders + "/" + QuestSceneColliders + "; largest model nodes/renderers/colliders " +
        _questLargestModelNodes + "/" + _questLargestModelRenderers + "/" + _questLargestModelColliders;

    /// <summary>
    /// Quest models must come from the resolver; the prefab manager is never asked. The source is
    /// checked once against per-source limits and a triangle bound, then the template is built,
    /// pruned of inactive variants and re-measured once per key. Every call ends by requiring
    /// finite bounds of at least 0.001 on each axis.
    /// </summary>
    private Template QuestModelTemplate(string prefab, bool lit)
    {
        var source = _sourceResolver?.Invoke(prefab);
        if (source == null) throw new InvalidOperationException("Quest native model is not leased: " + prefab);
        if (!_questCheckedSources.Contains(prefab))
        {
            // Skinned meshes are refused entirely.
            if (source.GetComponentsInChildren<Transform>(true).Length > QuestSourceNodes ||
                source.GetComponentsInChildren<Renderer>(true).Length > QuestSourceRenderers ||
                source.GetComponentsInChildren<Collider>(true).Length > QuestSourceColliders ||
                source.GetComponentsInChildren<LODGroup>(true).Length > QuestSourceLods ||
                source.GetComponentsInChildren<ParticleSystem>(true).Length > QuestSourceParticles ||
                source.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 0)
            {
                throw new InvalidOperationException("Quest native model exceeds the reviewed static-source limits: " + prefab);
            }
            long renderedTriangles = 0;
            foreach (var filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                // Only filters that have a mesh renderer count toward triangles.
                if (mesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
                for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
                {
                    var topology = mesh.GetTopology(submesh);
                    var indices = mesh.GetIndexCount(submesh);
                    // Every submesh must be a triangle list. Example: submeshes with 300 and 600
                    // indices add 100 and 200 triangles, and the running total is compared with
                    // the prefab's bound after each submesh.
                    if (topology != MeshTopology.Triangles || indices % 3u != 0)
                    {
                        throw new InvalidOperationException("Quest native model has an unsupported mesh topology: " + prefab);
                    }
                    renderedTriangles += indices / 3u;
                    if (renderedTriangles > Beyond.Core.QuestNativeAssets.TriangleUpperBound(prefab))
                    {
                        throw new InvalidOperationException("Quest native model exceeds its reviewed source triangle bound: " + prefab);
                    }
                }
            }
            // Marked only after every check passes, so a failing prefab is checked again, and
            // fails again, on each call.
            _questCheckedSources.Add(prefab);
        }
        var template = Get(prefab, lit);
        var measurementKey = lit ? prefab + ":lit" : prefab;
        if (!_questMeasuredTemplates.Contains(measurementKey))
        {
            // These edits change the cached template in place, so later Get callers of the same
            // key, such as Place, also see the pruned hierarchy, disabled effect renderers and new
            // bounds.
            PruneQuestVariants(template.Root);
            MeasureQuestModel(template, prefab);
            _questMeasuredTemplates.Add(measurementKey);
        }
        var size = template.Bounds.size;
        if (!Finite(size.x) || !Finite(size.y) || !Finite(size.z) || size.x < 0.001f || size.y < 0.001f || size.z < 0.001f)
        {
            throw new InvalidOperationException("Quest native model has no finite three-dimensional bounds: " + prefab);
        }
        return template;
    }

    /// <summary>
    /// Destroys each topmost inactive subtree under the template root, meaning an inactive node
    /// whose ancestors below the root are all active; its descendants go with it. Collecting these
    /// roots first keeps each destroy to a single subtree and avoids touching children already
    /// destroyed with a parent.
    /// </summary>
    private static void PruneQuestVariants(GameObject template)
    {
        var inactiveRoots = new List<GameObject>();
        foreach (var node in template.GetComponentsInChildren<Transform>(true))
        {
            if (node == template.transform || node.gameObject.activeSelf) continue;
            var activeParent = true;
            for (var parent = node.parent; parent != null && parent != template.transform; parent = parent.parent)
            {
                if (!parent.gameObject.activeSelf) { activeParent = false; break; }
            }
            if (activeParent) inactiveRoots.Add(node.gameObject);
        }
        foreach (var root in inactiveRoots)
        {
            UnityEngine.Object.DestroyImmediate(root);
        }
        // Destroyed variants leave null LOD renderer entries; prune them from the descriptors.
        foreach (var group in template.GetComponentsInChildren<LODGroup>(true))
        {
            // Destroyed renderers compare equal to null, so the remaining ones are written back
            // only when a level lost entries.
            var lods = group.GetLODs();
            var changed = false;
            for (var level = 0; level < lods.Length; level++)
            {
                var renderers = new List<Renderer>();
                foreach (var renderer in lods[level].renderers)
                {
                    if (renderer != null) renderers.Add(renderer);
                }
                if (renderers.Count != lods[level].renderers.Length)
                {
                    lods[level].renderers = renderers.ToArray();
                    changed = true;
                }
            }
            if (changed) group.SetLODs(lods);
        }
    }

    /// <summary>
    /// True when node and every ancestor below root are activeSelf; root is excluded because
    /// templates are inactive.
    /// </summary>
    private static bool QuestActive(Transform root, Transform node)
    {
        for (var item = node; item != null && item != root; item = item.parent)
        {
            if (!item.gameObject.activeSelf) return false;
        }
        return true;
    }

    /// <summary>
    /// Flags a mesh renderer as an effect surface if its path names particle, flame, smoke or
    /// flare, if any material's shader names particle, flame, fire or effect, or if the combined
    /// object, mesh and material names mention a fire word together with quad or card. Example: an
    /// object named "fire_quad" on a plain shader is an effect.
    /// </summary>
    private static bool QuestEffectRenderer(Transform root, MeshFilter filter, MeshRenderer renderer)
    {
        static bool Has(string value, string token) =>
            value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        var names = filter.name + " " + (filter.sharedMesh != null ? filter.sharedMesh.name : "");
        for (var node = filter.transform; node != null && node != root; node = node.parent)
        {
            if (Has(node.name, "particle") || Has(node.name, "flame") || Has(node.name, "smoke") || Has(node.name, "flare"))
                return true;
        }
        foreach (var material in renderer.sharedMaterials)
        {
            if (material == null) continue;
            var shader = material.shader != null ? material.shader.name : "";
            if (Has(shader, "particle") || Has(shader, "flame") || Has(shader, "fire") || Has(shader, "effect"))
                return true;
            names += " " + material.name;
        }
        return (Has(names, "flame") || Has(names, "fire") || Has(names, "smoke") || Has(names, "flare")) &&
            (Has(names, "quad") || Has(names, "card"));
    }

    /// <summary>
    /// Replaces the template bounds with the envelope of active non-effect meshes and active solid
    /// colliders, all in root-local space. Effect renderers are disabled and removed from their LOD
    /// levels. Throws when no mesh is included or a corner is not finite.
    /// </summary>
    private static void MeasureQuestModel(Template template, string prefab)
    {
        var root = template.Root.transform;
        var found = false;
        var envelope = default(Bounds);
        void Include(Bounds bounds, Transform node)
        {
            var matrix = root.worldToLocalMatrix * node.localToWorldMatrix;
            for (var corner = 0; corner < 8; corner++)
            {
                var point = matrix.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                if (!Finite(point.x) || !Finite(point.y) || !Finite(point.z))
                {
                    throw new InvalidOperationException("Quest native model contains invalid static bounds: " + prefab);
                }
                if (!found) { envelope = new Bounds(point, Vector3.zero); found = true; }
                else envelope.Encapsulate(point);
            }
        }

        // Effect-only surfaces are disabled and removed from their LOD groups below.
        var disabledEffectRenderers = new HashSet<Renderer>();
        foreach (var filter in template.Root.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            if (filter.sharedMesh == null || renderer == null) continue;
            if (!QuestActive(root, filter.transform)) continue;
            if (QuestEffectRenderer(root, filter, renderer))
            {
                renderer.enabled = false;
                disabledEffectRenderers.Add(renderer);
                continue;
            }
            Include(filter.sharedMesh.bounds, filter.transform);
        }
        // Colliders alone cannot make a model valid; at least one mesh must have been included.
        if (!found) throw new InvalidOperationException("Quest native model has no reviewed static mesh: " + prefab);

        foreach (var group in template.Root.GetComponentsInChildren<LODGroup>(true))
        {
            var levels = group.GetLODs();
            var changed = false;
            for (var level = 0; level < levels.Length; level++)
            {
                var retained = new List<Renderer>();
                foreach (var renderer in levels[level].renderers)
                {
                    if (renderer != null && !disabledEffectRenderers.Contains(renderer))
                    {
                        retained.Add(renderer);
                    }
                    else changed = true;
                }
                if (retained.Count != levels[level].renderers.Length)
                    levels[level].renderers = retained.ToArray();
            }
            if (changed) group.SetLODs(levels);
        }
        // Disabled, trigger and inactive colliders are ignored; a mesh collider without a mesh, or
        // any unlisted collider type, throws.
        foreach (var collider in template.Root.GetComponentsInChildren<Collider>(true))
        {
            if (!collider.enabled || collider.isTrigger || !QuestActive(root, collider.transform)) continue;
            Bounds local;
            if (collider is MeshCollider meshCollider)
            {
                if (meshCollider.sharedMesh == null)
                    throw new InvalidOperationException("Quest native solid has no mesh: " + prefab);
                local = meshCollider.sharedMesh.bounds;
            }
            else if (collider is BoxCollider box) local = new Bounds(box.center, box.size);
            else if (collider is SphereCollider sphere) local = new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f));
            else if (collider is CapsuleCollider capsule)
            {
                var size = Vector3.one * (capsule.radius * 2f);
                size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                local = new Bounds(capsule.center, size);
            }
            else throw new InvalidOperationException("Quest native model contains an unsupported solid type: " + prefab);
            Include(local, collider.transform);
        }
        template.Bounds = envelope;
    }

    /// <summary>
    /// Builds, checks and measures a quest template ahead of placement, discarding the result.
    /// </summary>
    internal void PrepareQuestModel(string prefab, bool lit) => QuestModelTemplate(prefab, lit);
    internal Bounds QuestModelBounds(string prefab, bool lit) => QuestModelTemplate(prefab, lit).Bounds;

    /// <summary>
    /// Clones a quest template, scales it per axis so its bounds match size, sets it at
    /// bottomCentre in parent-local space with yaw, keeps colliders only with collision and at most
    /// one flame emitter when lit. The clone counts toward the scene budget only once activated;
    /// any failure destroys it and clears flame. Example: bounds size (2, 1, 4) with size (1, 1, 1)
    /// give scale (0.5, 1, 0.25).
    /// </summary>
    internal GameObject PlaceQuestModel(
        Transform parent,
        string prefab,
        Vector3 bottomCentre,
        Vector3 size,
        float yaw,
        bool collision,
        bool lit,
        out ParticleSystem flame)
    {
        flame = null;
        if (parent == null || !Finite(bottomCentre.x) || !Finite(bottomCentre.y) || !Finite(bottomCentre.z) ||
            !Finite(size.x) || !Finite(size.y) || !Finite(size.z) || size.x <= 0 || size.y <= 0 || size.z <= 0 ||
            !Finite(yaw))
        {
            throw new ArgumentException("Quest native placement must have a parent and finite positive dimensions.");
        }
        var template = QuestModelTemplate(prefab, lit);
        var source = template.Bounds.size;
        var scale = new Vector3(size.x / source.x, size.y / source.y, size.z / source.z);
        if (collision)
        {
            // Active round solids require uniform scaling.
            foreach (var collider in template.Root.GetComponentsInChildren<Collider>(true))
            {
                // A sphere or capsule that stays solid needs uniform scale in the requested scale,
                // the parent and the collider's template transform, since its radius cannot
                // stretch per axis.
                var native = collider.enabled && !collider.isTrigger && QuestActive(template.Root.transform, collider.transform) &&
                    collider is SphereCollider or CapsuleCollider;
                if (native && (!QuestUniformScale(scale) ||
                    !QuestUniformScale(parent.lossyScale) || !QuestUniformScale(collider.transform.lossyScale)))
                {
                    throw new InvalidOperationException("Quest rounded solid requires uniform native scaling: " + prefab);
                }
            }
        }
        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        try
        {
        item.SetActive(false);
        item.name = "Beyond quest native " + prefab;
        // Without collision every collider is removed, so the clone is purely visual.
        if (!collision)
        {
            foreach (var collider in item.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
        }
        // The first emitter that passes the flame check below becomes the kept flame; headless or
        // unlit clones keep none.
        if (lit && !ServerPresentation.Headless)
        {
            foreach (var emitter in item.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ReviewedQuestFlame(item.transform, emitter.transform)) continue;
                flame = emitter;
                break;
            }
        }
        // Every emitter is stopped and cleared; the kept flame stays stopped with playOnAwake off,
        // so it does not start by itself.
        foreach (var emitter in item.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = emitter.main;
            main.playOnAwake = false;
            emitter.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (emitter != flame)
            {
                var renderer = emitter.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = false;
                UnityEngine.Object.DestroyImmediate(emitter);
            }
            else
            {
                // Retain only the reviewed native flame, without sub-emitters or lights.
                main.maxParticles = Math.Min(main.maxParticles, 24);
                main.prewarm = false;
                main.stopAction = ParticleSystemStopAction.None;
                var subEmitters = emitter.subEmitters;
                subEmitters.enabled = false;
                var collisionModule = emitter.collision;
                collisionModule.enabled = false;
                var triggerModule = emitter.trigger;
                triggerModule.enabled = false;
                var lights = emitter.lights;
                lights.enabled = false;
            }
        }
        foreach (var light in item.GetComponentsInChildren<Light>(true))
        {
            UnityEngine.Object.DestroyImmediate(light);
        }

        var rotation = Quaternion.Euler(0, yaw, 0);
        var baseCentre = new Vector3(template.Bounds.center.x, template.Bounds.min.y, template.Bounds.center.z);
        item.transform.localScale = scale;
        item.transform.localRotation = rotation;
        // Local position and rotation are used, so bottomCentre and yaw are relative to parent.
        item.transform.localPosition = bottomCentre - rotation * Vector3.Scale(baseCentre, scale);

        var nodes = item.GetComponentsInChildren<Transform>(true).Length;
        var renderers = item.GetComponentsInChildren<Renderer>(true).Length;
        var colliders = item.GetComponentsInChildren<Collider>(true).Length;
        // Counts are checked against what remains of each budget before activation. Example: with
        // 65,000 nodes used, a clone of 600 nodes exceeds the remaining 536 and is rejected.
        if (_questModelCount >= QuestSceneModels || nodes > QuestSceneNodes - _questModelNodes ||
            renderers > QuestSceneRenderers - _questModelRenderers || colliders > QuestSceneColliders - _questModelColliders)
        {
            throw new InvalidOperationException("Quest native scenery exceeds its reviewed hierarchy budget.");
        }
        item.SetActive(true);
        _questModelCount++;
        _questModelNodes += nodes;
        _questModelRenderers += renderers;
        _questModelColliders += colliders;
        _questLargestModelNodes = Math.Max(_questLargestModelNodes, nodes);
        _questLargestModelRenderers = Math.Max(_questLargestModelRenderers, renderers);
        _questLargestModelColliders = Math.Max(_questLargestModelColliders, colliders);
        return item;
        }
        catch
        {
            flame = null;
            UnityEngine.Object.DestroyImmediate(item);
            throw;
        }
    }

    /// <summary>
    /// Accepts an emitter only if every node from it up to the root is active, none names smoke,
    /// spark or ember, at least one names flame or fire, and its renderer uses a non-mesh render
    /// mode with a material set.
    /// </summary>
    private static bool ReviewedQuestFlame(Transform root, Transform node)
    {
        var fire = false;
        for (var item = node; item != null && item != root; item = item.parent)
        {
            if (!item.gameObject.activeSelf) return false;
            var name = item.name;
            if (name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("spark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ember", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (name.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0) fire = true;
        }
        var renderer = node.GetComponent<ParticleSystemRenderer>();
        return fire && renderer != null && renderer.renderMode != ParticleSystemRenderMode.Mesh && renderer.sharedMaterial != null;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Compares absolute values, so mirrored axes still count as uniform, while zero scale fails.
    /// Example: (2, 2, 2.0001) passes because the difference is within 0.0001 of the largest axis.
    /// </summary>
    private static bool QuestUniformScale(Vector3 scale)
    {
        var magnitude = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        return magnitude > 0 && Mathf.Abs(Mathf.Abs(scale.x) - Mathf.Abs(scale.y)) <= magnitude * 0.0001f &&
            Mathf.Abs(Mathf.Abs(scale.x) - Mathf.Abs(scale.z)) <= magnitude * 0.0001f;
    }

    /// <summary>
    /// Returns a separate weather-free, precise catalogue under the same parent with its own
    /// templates and caches and no source resolver; disposing this instance does not dispose it.
    /// </summary>
    internal NativeScenery CreatePreciseCatalogue() => new(_templates.transform.parent, true) { _refugeWeatherFree = true };

    /// <summary>
    /// Builds the bench template on first use.
    /// </summary>
    internal Bounds RefugeBenchBounds => Get("piece_blackmarble_bench").Bounds;

    private static void SuppressRefugeSnowCaps(GameObject root)
    {
        // The refuge has no snow; native snow caps are hidden.
        foreach (var wear in root.GetComponentsInChildren<WearNTear>(true))
        {
            // Covers the snow objects of the new, worn and broken states, disabling each component
            // and deactivating its object.
            foreach (var snow in new[] { wear.m_snow, wear.m_snowWorn, wear.m_snowBroken })
            {
                if (snow == null) continue;
                snow.enabled = false;
                snow.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Static, so it changes only the material passed in; refuge catalogues apply it to every dry
    /// copy.
    /// </summary>
    internal static void DryRefugeMaterial(Material material)
    {
        material.DisableKeyword("_ADDSNOW_ON");
        material.DisableKeyword("_ADDRAIN_ON");
        // Zero the material's own snow and rain inputs, as int or float by property type.
        foreach (var property in new[] { "_AddSnow", "_AddRain", "_SnowLevel" })
        {
            if (!material.HasProperty(property)) continue;
            var index = material.shader.FindPropertyIndex(property);
            if (index >= 0 && material.shader.GetPropertyType(index) == UnityEngine.Rendering.ShaderPropertyType.Int)
            {
                material.SetInteger(property, 0);
            }
            else
            {
                material.SetFloat(property, 0f);
            }
        }
    }

    /// <summary>
    /// Places the brazier unrotated and unscaled with its bottom centre on baseCenter and reports a
    /// flame point 0.1 below its top but at least 0.2 above the base; height 1.2 gives a flame 1.1
    /// above baseCenter. Footprints wider than 2, or heights outside 0.3 to 2.5, throw.
    /// </summary>
    internal GameObject CreateRefugeBrazier(Transform parent, Vector3 baseCenter, out Vector3 flamePosition)
    {
        var template = Get("piece_brazierfloor01");
        var bounds = template.Bounds;
        if (bounds.size.x > 2 || bounds.size.z > 2 || bounds.size.y < 0.3f || bounds.size.y > 2.5f)
        {
            throw new InvalidOperationException("Native rest brazier no longer fits its supported footprint.");
        }
        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        item.name = "Beyond celestial rest brazier";
        item.transform.localScale = Vector3.one;
        item.transform.rotation = Quaternion.identity;
        item.transform.position = baseCenter - new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        flamePosition = baseCenter + Vector3.up * Mathf.Max(0.2f, bounds.size.y - 0.1f);
        item.SetActive(true);
        return item;
    }

    /// <summary>
    /// Checks the bench's footprint after yaw against the seating bay, then places it unscaled with
    /// its bottom centre on baseCenter.
    /// </summary>
    internal GameObject CreateRefugeBench(Transform parent, Vector3 baseCenter, float yaw)
    {
        var template = Get("piece_blackmarble_bench");
        var bounds = template.Bounds.size;
        var rotation = Quaternion.Euler(0, yaw, 0);
        var x = rotation * Vector3.right;
        var z = rotation * Vector3.forward;
        // A yawed box's extent along a world axis is the sum of its sides weighted by the absolute
        // axis components. Example: yaw 90 gives x = (0, 0, -1) and z = (1, 0, 0), so a bench 2.5
        // along x and 0.6 along z becomes 0.6 wide and 2.5 deep.
        var rotatedWidth = Mathf.Abs(x.x) * bounds.x + Mathf.Abs(z.x) * bounds.z;
        var rotatedDepth = Mathf.Abs(x.z) * bounds.x + Mathf.Abs(z.z) * bounds.z;
        if (rotatedWidth < 0.25f || rotatedWidth > 1.5f || bounds.y < 0.2f || bounds.y > 1.5f || rotatedDepth < 0.8f || rotatedDepth > 3.2f)
        {
            throw new InvalidOperationException("Native stone bench no longer fits the refuge seating bay.");
        }
        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        item.name = "Beyond celestial black-marble bench";
        item.transform.localScale = Vector3.one;
        item.transform.rotation = rotation;
        item.transform.position = baseCenter - rotation * new Vector3(
            template.Bounds.center.x, template.Bounds.min.y, template.Bounds.center.z);
        return item;
    }

    /// <summary>
    /// Edits the template's materials in place, which are the dry copies Get assigned, so every
    /// later clone of this prefab from this catalogue shows a grey-blue moss colour with moss, snow
    /// and rain inputs at zero.
    /// </summary>
    internal void PrepareRefugeRock(string prefab)
    {
        var template = Get(prefab);
        if (ServerPresentation.Headless) return;
        foreach (var renderer in template.Root.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                foreach (var property in new[] { "_MossAlpha", "_MossBlend", "_AddSnow", "_AddRain" })
                {
                    if (material.HasProperty(property)) material.SetFloat(property, 0f);
                }
                if (material.HasProperty("_MossTex")) material.SetTexture("_MossTex", material.mainTexture);
                if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", new Color(0.38f, 0.4f, 0.48f));
            }
    }

    /// <summary>
    /// Prepares Rock_7 first, then copies its first opaque textured material with the given texture
    /// in the main and moss slots, flat bump and a pale lavender-grey tint; the prepared moss
    /// colour carries into the copy, which is owned by this instance.
    /// </summary>
    internal Material RefugeGroundMaterial(Texture2D texture)
    {
        PrepareRefugeRock("Rock_7");
        foreach (var renderer in Get("Rock_7").Root.GetComponentsInChildren<MeshRenderer>(true))
        {
            var source = renderer.sharedMaterial;
            if (source == null || source.mainTexture == null || source.renderQueue >= 2500) continue;
            var ground = new Material(source)
            {
                name = "Beyond unique sanctuary surface",
                renderQueue = (int)RenderQueue.Geometry,
                mainTexture = texture
            };
            ground.mainTextureScale = Vector2.one;
            ground.mainTextureOffset = Vector2.zero;
            if (ground.HasProperty("_MossTex")) ground.SetTexture("_MossTex", texture);
            if (ground.HasProperty("_BumpScale")) ground.SetFloat("_BumpScale", 0f);
            if (ground.HasProperty("_Glossiness")) ground.SetFloat("_Glossiness", .15f);
            if (ground.HasProperty("_Color")) ground.color = new Color(.82f, .8f, .87f);
            _materials.Add(ground);
            return ground;
        }
        throw new InvalidOperationException("Native refuge mineral surface unavailable.");
    }

    /// <summary>
    /// Lazily loaded textures owned by this instance and released by ReleaseRiftStoneTexture.
    /// </summary>
    private Texture2D _riftStoneTexture;
    private Texture2D _riftGroundTexture;

    internal void PrepareRiftStoneTexture()
    {
        // Loads once; headless skips loading.
        if (ServerPresentation.Headless || _riftStoneTexture != null) return;
        _riftStoneTexture = LoadRiftSurface("Beyond.NaturalStone.Albedo.png",
            "CE112D9DC587C9BE201F792AF5325EE315485DBA26CF71F4B7847A8F36EC06CF", "weathered stone v2");
    }

    internal void PrepareRiftGroundTexture()
    {
        if (ServerPresentation.Headless || _riftGroundTexture != null) return;
        _riftGroundTexture = LoadRiftSurface("Beyond.NaturalStone.Ground.png",
            "59B3ACEF93E8984925693DCD2168E200F75EC7B1A98E4E2EEC4F8EF3BD037BC0", "earth and bedrock v2");
    }

    /// <summary>
    /// Reads an embedded resource, requires its SHA-256, written as uppercase hex without dashes,
    /// to equal expectedHash, and decodes it into a repeating, trilinear, mipmapped texture that
    /// must be exactly 1254 by 1254. LoadImage with true also drops the CPU copy after upload.
    /// </summary>
    private static Texture2D LoadRiftSurface(string resource, string expectedHash, string label)
    {
        using var input = typeof(NativeScenery).Assembly.GetManifestResourceStream(resource) ??
            throw new System.IO.InvalidDataException("Missing original seamless Rift stone albedo.");
        using var bytes = new System.IO.MemoryStream();
        input.CopyTo(bytes);
        var data = bytes.ToArray();
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            var actual = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            if (!StringComparer.Ordinal.Equals(actual, expectedHash))
                throw new System.IO.InvalidDataException("Original Rift stone albedo does not match its reviewed content identity.");
        }
        // LoadImage replaces the initial 2 by 2 size with the image's own size.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Beyond original seamless " + label };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        if (!ImageConversion.LoadImage(texture, data, true) || texture.width != 1254 || texture.height != 1254)
        {
            UnityEngine.Object.Destroy(texture);
            throw new System.IO.InvalidDataException("Original Rift stone albedo must match the reviewed1254x1254 image.");
        }
        return texture;
    }

    internal void ReleaseRiftStoneTexture()
    {
        // The null assignments run whether or not a texture existed.
        if (_riftStoneTexture != null) UnityEngine.Object.Destroy(_riftStoneTexture); _riftStoneTexture = null;
        if (_riftGroundTexture != null) UnityEngine.Object.Destroy(_riftGroundTexture); _riftGroundTexture = null;
    }

    /// <summary>
    /// Builds, once per bank flag, an opaque copy of a Rock_4 material with every texture slot
    /// cleared, the matching embedded texture in the main and moss slots, and moss, bump, triplanar
    /// and weather keywords off. The snow form wraps the plain material in the strong snow cache
    /// and then turns that cached copy's snow keyword off, which later SnowCrownMaterial calls for
    /// the same source also see.
    /// </summary>
    internal Material RiftNaturalMaterial(bool bank, bool snow = false)
    {
        if (snow)
        {
            // Snow reuses the strong snow material of the plain surface without the snow keyword.
            var deposit = SnowCrownMaterial(RiftNaturalMaterial(bank), true);
            deposit.DisableKeyword("_ADDSNOW_ON");
            return deposit;
        }
        var cached = bank ? _riftNaturalBank : _riftNaturalEarth;
        if (cached != null) return cached;
        Material template = null;
        // The break leaves only the inner loop, so a qualifying material on a later renderer
        // replaces one found earlier.
        foreach (var renderer in Get("Rock_4").Root.GetComponentsInChildren<MeshRenderer>(true))
        {
            foreach (var candidate in renderer.sharedMaterials)
            {
                if (candidate == null || candidate.mainTexture == null || !candidate.HasProperty("_MainTex") ||
                    candidate.renderQueue >= 2500 || (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && !candidate.shader.isSupported)) continue;
                template = candidate;
                break;
            }
        }
        if (template == null)
            throw new InvalidOperationException("Rift natural surfaces require the leased native opaque Rock_4 material.");
        // Loads the stone or ground texture on first need.
        if (bank) PrepareRiftStoneTexture(); else PrepareRiftGroundTexture();
        var source = bank ? _riftStoneTexture : _riftGroundTexture;
        var material = new Material(template)
        {
            name = bank ? "Beyond original seamless exposed stone" : "Beyond original seamless ground stone",
            renderQueue = (int)RenderQueue.Geometry,
            enableInstancing = true
        };
        // Clearing every inherited slot first leaves no native normal, moss or detail texture on
        // the surface.
        foreach (var property in material.GetTexturePropertyNames())
        {
            material.SetTexture(property, null);
        }
        material.mainTexture = source;
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        if (material.HasProperty("_MossTex")) material.SetTexture("_MossTex", source);
        if (material.HasProperty("_MossAlpha")) material.SetFloat("_MossAlpha", 0f);
        if (material.HasProperty("_MossBlend")) material.SetFloat("_MossBlend", 0f);
        if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", Color.white);
        if (material.HasProperty("_Color")) material.color = bank ? Color.white : new Color(.94f, .94f, .91f, 1f);
        if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0f);
        if (material.HasProperty("_TriplanarMap")) material.SetFloat("_TriplanarMap", 0f);
        material.DisableKeyword("_TRIPLANARMAP_ON");
        if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0f);
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)BlendMode.One);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)BlendMode.Zero);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)CullMode.Back);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .05f);
        material.SetOverrideTag("RenderType", "Opaque");
        foreach (var key in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "LOD_FADE_CROSSFADE", "_ADDSNOW_ON", "_ADDRAIN_ON", "_NORMALMAP", "_MOSS_ON", "_MOSS_TEXTURE_ON" })
        {
            material.DisableKeyword(key);
        }
        BeyondPlugin.Instance?.LoggerForWorld("Rift original surface binding: shader " + template.shader.name +
            "; albedo " + source.name + " " + source.width + "x" + source.height +
            "; repeat/trilinear; inherited texture slots cleared; moss/bump disabled.");
        _materials.Add(material);
        if (bank) _riftNaturalBank = material; else _riftNaturalEarth = material;
        return material;
    }

    /// <summary>
    /// Runs on the clone before dry copies are made, so the names seen are native material names
    /// and the plain replacements are then dried like any other material.
    /// </summary>
    private void SuppressRiftSnow(GameObject root)
    {
        // The Rift has no snow: snow caps are hidden and snow materials replaced by plain ones.
        foreach (var wear in root.GetComponentsInChildren<WearNTear>(true))
        {
            foreach (var snow in new[] { wear.m_snow, wear.m_snowWorn, wear.m_snowBroken })
            {
                if (snow == null) continue;
                snow.enabled = false;
                snow.gameObject.SetActive(false);
            }
        }
        if (ServerPresentation.Headless) return;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            var changed = false;
            for (var index = 0; index < materials.Length; index++)
            {
                var source = materials[index];
                if (source == null) continue;
                var name = source.name;
                // Instanced materials carry an 11-character " (Instance)" suffix, removed before
                // matching.
                if (name.EndsWith(" (Instance)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 11);
                var replacement = name.ToLowerInvariant() switch
                {
                    "curvedrock_snow_mat" or "curvedrock_snow_small_mat" => "Curvedrock_mat",
                    "pillar_snow_mat" => "Pillar_mat",
                    _ => null
                };
                if (replacement == null) continue;
                // An unresolved replacement throws, failing the whole template.
                materials[index] = _riftMaterialResolver?.Invoke(replacement) ??
                    throw new InvalidOperationException("Plain native Rift material is not leased: " + replacement);
                changed = true;
            }
            if (changed) renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Returns the native-size parts of a template: length equals the longest side, so the scale is
    /// 1 unless that side is under 0.1. Each part's material must support instancing, and its _Cull
    /// is set to 0 (off), which changes the shared template material for every use.
    /// </summary>
    internal List<LandscapePart> RiftParts(string prefab, out Vector3 size)
    {
        size = Get(prefab).Bounds.size;
        // Headless gets an empty list while size is still reported.
        if (ServerPresentation.Headless) return new();
        LandscapeInstances(prefab, Mathf.Max(size.x, Mathf.Max(size.y, size.z)), out var parts);
        foreach (var part in parts)
        {
            if (!part.Material.enableInstancing)
                throw new InvalidOperationException("Rift native material does not support instancing: " + prefab);
            if (part.Material.HasProperty("_Cull")) part.Material.SetFloat("_Cull", 0f);
        }
        return parts;
    }

    /// <summary>
    /// Requires the floor kit to measure 2 ± 0.25 on both horizontal sides and to have a finite,
    /// non-negative height.
    /// </summary>
    internal void CheckRiftFloor()
    {
        var size = NativeDimensions("MountainKit_int_floor_2x2");
        if (Math.Abs(size.x - 2f) > .25f || Math.Abs(size.z - 2f) > .25f || size.y < 0f || float.IsNaN(size.y) || float.IsInfinity(size.y))
            throw new InvalidOperationException("Native stone floor dimensions differ from the2m room kit.");
    }

    /// <summary>
    /// Places a dungeon prop from a RiftDressing: uniformly scaled so its longest yawed side equals
    /// prop.Length (unscaled when Length is not positive), anchored at a point chosen by kind and
    /// lamp mount, and set in parent-local space. Lamps also get a separate, disabled point light.
    /// Example: bounds 1 × 3 × 0.5 at yaw 0 with Length 1.5 give scale 0.5.
    /// </summary>
    internal GameObject PlaceRiftDetail(Transform parent, Beyond.Core.RiftDressing prop,
        out Light lamp, float roomHeight, bool natural = false)
    {
        var authoredLamp = Beyond.Core.RiftNativeAssets.IsLamp(prop.Prefab);
        var template = Get(prop.Prefab, authoredLamp);
        var bounds = template.Bounds;
        var rotation = Quaternion.Euler(0, prop.Yaw, 0);
        var envelope = default(Bounds);
        var found = true;
        for (var corner = 0; corner < 8; corner++)
        {
            var point = rotation * Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1,
                (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
            if (found) { envelope = new Bounds(point, Vector3.zero); found = false; }
            else envelope.Encapsulate(point);
        }
        // One uniform scale so that the longest rotated side matches the requested length.
        var length = prop.Length > 0 ? prop.Length /
            Mathf.Max(0.1f, Mathf.Max(envelope.size.x, Mathf.Max(envelope.size.y, envelope.size.z)))
            : 1f;
        var item = UnityEngine.Object.Instantiate(template.Root, parent);
        item.name = "Beyond dungeon " + prop.Prefab;
        item.transform.localScale = Vector3.one * length;
        item.transform.localRotation = rotation;
        var mount = Beyond.Core.RiftNativeAssets.LampMount(prop.Prefab);
        var floorMounted = prop.Kind == Beyond.Core.RiftDressingKind.Emitter;
        // Emitters anchor at the bottom of their back edge, half-height lamps at mid-height on the
        // back edge, benches, gates and shaft-base lamps at top centre, everything else at bottom
        // centre.
        Vector3 anchor = floorMounted ? new Vector3(bounds.center.x, bounds.min.y, bounds.min.z)
            : mount == Beyond.Core.RiftLampMount.HalfHeight
            ? new Vector3(bounds.center.x, bounds.center.y, bounds.min.z)
            : new Vector3(bounds.center.x, prop.Kind == Beyond.Core.RiftDressingKind.Bench ||
                prop.Kind == Beyond.Core.RiftDressingKind.Gate || mount == Beyond.Core.RiftLampMount.ShaftBase ? bounds.max.y : bounds.min.y, bounds.center.z);
        // Limit how far a prop may sink below its socket or rise above the room.
        var height = prop.Y;
        var scaledHeight = (bounds.size * length).y;
        // Ordinary props may sink at most 0.35 of their scaled height, so with height 2 a Y of -1
        // becomes -0.7; benches, gates and shaft-base lamps may rise at most 0.35 of their height
        // above roomHeight.
        if (!natural && !authoredLamp && prop.Kind != Beyond.Core.RiftDressingKind.Bench &&
            prop.Kind != Beyond.Core.RiftDressingKind.Gate)
        {
            height = Mathf.Max(height, -scaledHeight * .35f);
        }
        if (prop.Kind is Beyond.Core.RiftDressingKind.Bench or Beyond.Core.RiftDressingKind.Gate || mount == Beyond.Core.RiftLampMount.ShaftBase)
            height = Mathf.Min(height, roomHeight + scaledHeight * .35f);
        var supplied = new Vector3(prop.X, height, prop.Z);
        if (floorMounted)
        {
            // Floor-mounted emitters are anchored at their back edge.
            supplied -= rotation * Vector3.forward * (prop.Length * .5f);
        }
        // anchor is template-local, so it is scaled by the same uniform factor before being
        // rotated and subtracted.
        item.transform.localPosition = supplied - rotation * (anchor * length);
        lamp = null;
        // Culling is switched off on the clone's shared materials, which are the template's dry
        // copies, so every clone using them renders both faces from then on.
        if (!ServerPresentation.Headless)
        {
            // Render both faces of every material.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                    if (material != null && material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            }
        }
        if (authoredLamp)
        {
            if (!ServerPresentation.Headless)
            {
                // Create an owned lamp light; never move/share an inactive native template light.
                var lightObject = new GameObject("Bounded native dungeon lamp");
                lightObject.transform.SetParent(parent, false);
                // The light is a child of parent, not of the prop, placed at the template's lamp
                // anchor or, lacking one, at 80 percent of the bounds' top height; lamp stays null
                // when headless.
                lightObject.transform.position = item.transform.TransformPoint(template.LampAnchor ?? new Vector3(bounds.center.x, bounds.max.y * 0.8f, bounds.center.z));
                lamp = lightObject.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = template.LampColor;
                lamp.intensity = 1.6f;
                // Range is roomHeight + 12 clamped to 22..48, so roomHeight 3 gives 15, raised to
                // 22.
                lamp.range = Mathf.Clamp(roomHeight + 12f, 22f, 48f);
                lamp.shadows = LightShadows.None;
                lamp.enabled = false;
                // The prop's own emitters are capped at 24 particles and stopped with playOnAwake
                // off.
                foreach (var emitter in item.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = emitter.main; main.maxParticles = Math.Min(main.maxParticles, 24);
                    main.playOnAwake = false;
                    emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }
        item.SetActive(true);
        return item;
    }

    /// <summary>
    /// A cached snow-covered copy of a material; the strong form also whitens its albedo.
    /// </summary>
    public Material SnowCrownMaterial(Material source, bool strong = false)
    {
        // Strong copies are tinted white and, with a real graphics device, get a generated
        // whitened albedo.
        if (strong)
        {
            if (_strongSnow.TryGetValue(source, out var material)) return material;
            material = new Material(source)
            {
                name = "Beyond explicitly snow-laden " + source.name,
                enableInstancing = true
            };
            material.EnableKeyword("_ADDSNOW_ON");
            if (material.HasProperty("_Color")) material.color = Color.white;
            if (source.mainTexture != null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) material.mainTexture = SnowAlbedo(source.mainTexture);
            _strongSnow.Add(source, material);
            _materials.Add(material);
            return material;
        }
        // The light form only enables snow and tints slightly blue-grey.
        if (_vistaSnow.TryGetValue(source, out var snow)) return snow;
        snow = new Material(source)
        {
            name = "Beyond snow-laden tree " + source.name,
            enableInstancing = true
        };
        // Native vertical snow keyword; no global shader input is changed.
        snow.EnableKeyword("_ADDSNOW_ON");
        if (snow.HasProperty("_Color")) snow.color = new Color(.87f, .91f, .95f);
        _vistaSnow.Add(source, snow);
        _materials.Add(snow);
        return snow;
    }

    /// <summary>
    /// Applies to MeshRenderers only, replacing each non-null slot with its cached snow copy;
    /// headless does nothing.
    /// </summary>
    public void ApplySnowCrown(GameObject tree, bool strong = false)
    {
        if (ServerPresentation.Headless) return;
        foreach (var renderer in tree.GetComponentsInChildren<MeshRenderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (var index = 0; index < materials.Length; index++)
                if (materials[index] != null) materials[index] = SnowCrownMaterial(materials[index], strong);
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Blits the source into a temporary sRGB target of at most 256 per side, reads it back and
    /// maps each pixel's luminance into a pale blue-white range, keeping alpha. Example: luminance
    /// 0 gives (193, 204, 214) and luminance 1 gives (232, 239, 247). At most 16 textures are
    /// generated.
    /// </summary>
    private Texture2D SnowAlbedo(Texture source)
    {
        if (_snowAlbedos.TryGetValue(source, out var cached)) return cached;
        if (_snowAlbedos.Count >= 16)
            throw new InvalidOperationException("Snow albedo catalogue exceeded16 textures.");
        var width = Mathf.Min(256, source.width);
        var height = Mathf.Min(256, source.height);
        var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        var generated = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "Beyond runtime snow " + source.name };
        generated.wrapMode = source.wrapMode;
        generated.filterMode = FilterMode.Trilinear;
        generated.anisoLevel = 4;
        try
        {
            // Blit resamples into the smaller target; ReadPixels reads from the active render
            // texture, so the target is made active first.
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            generated.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            var pixels = generated.GetPixels32();
            for (var index = 0; index < pixels.Length; index++)
            {
                var color = pixels[index];
                var luminance = (color.r * .21f + color.g * .72f + color.b * .07f) / 255f;
                pixels[index] = new Color32(
                    (byte)((.76f + luminance * .15f) * 255f),
                    (byte)((.8f + luminance * .14f) * 255f),
                    (byte)((.84f + luminance * .13f) * 255f),
                    color.a);
            }
            generated.SetPixels32(pixels);
            // Generates mipmaps and frees the CPU copy.
            generated.Apply(true, true);
            _snowAlbedos.Add(source, generated);
            return generated;
        }
        catch
        {
            UnityEngine.Object.Destroy(generated);
            throw;
        }
        finally
        {
            // The previous active render texture is restored and the temporary one released on
            // every path.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    private void DisposeSnowAlbedos()
    {
        foreach (var texture in _snowAlbedos.Values) UnityEngine.Object.Destroy(texture);
        _snowAlbedos.Clear();
        // Strong snow materials use these textures; their cache is cleared with them.
        _strongSnow.Clear();
    }
}
