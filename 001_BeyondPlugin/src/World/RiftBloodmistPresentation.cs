/*
 * Builds and animates render-only crimson shrine art, plus a mist cloud that follows the viewer,
 * and spreads the work over many frames. SyncOffers keeps a dictionary of at most eight offers
 * keyed by id. Tick runs at most once per frame with the viewer position and a presence flag. It
 * first prepares the shared texture, materials and meshes one step per call, then builds one step
 * of one nearby shrine per call, then animates the finished shrines about twenty times a second.
 * While the active flag is set, shrines are hidden and only the viewer-following vapor is shown.
 * TryNearest, CanInteractOffer and Interact expose fully built, visible shrines to the local
 * player and pass interaction to the InteractOffer callback. Clear destroys every created object
 * and asset and releases the asset session lease so that preparation restarts from scratch.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World
{
    // The native carved statue provides the reverent monumental form.
    // No sign, prefab instance or network object is created.
    internal sealed class RiftBloodmistPresentation : IDisposable
    {
        /// <summary>
        /// Serves two roles: the cap on how many offers SyncOffers keeps, and the number of
        /// BuildStep stages (0 to 7) after which an offer counts as finished.
        /// </summary>
        private const int OfferSteps = 8;
        /// <summary>
        /// Lays the halo ring, which is built flat in the XZ plane, steeply toward the viewer; Tick
        /// then spins it about its own up axis on top of this tilt.
        /// </summary>
        private static readonly Quaternion HaloTilt = Quaternion.Euler(74f, 0f, 0f);
        private readonly ManualLogSource _log;
        /// <summary>
        /// Offers by id, using ordinal comparison, so ids that differ only in case or culture are
        /// kept apart.
        /// </summary>
        private readonly Dictionary<string, Offer> _offers = new Dictionary<string, Offer>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch list reused by SyncOffers, because entries cannot be removed from _offers while
        /// it is being enumerated.
        /// </summary>
        private readonly List<string> _remove = new List<string>();
        /// <summary>
        /// Every texture, material and mesh created here is registered through Own so that Clear
        /// can destroy it; these assets are not children of _root and would outlive it otherwise.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Maps each native statue material to its one grey stone copy, so repeated statue pieces
        /// and every shrine share the same copy instead of creating one each.
        /// </summary>
        private readonly Dictionary<Material, Material> _stoneMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Lease through which native prefabs are resolved; it is taken in preparation step 0 and
        /// released in Clear.
        /// </summary>
        private RiftRoomSessionCache.Lease _session;
        private GameObject _root, _atmosphere;
        private Material _glow, _vapor, _heartVapor, _heartMaterial;
        private Mesh _heartMesh, _haloMesh;
        private Texture2D _soft;
        private ParticleSystem _mist;
        private bool _active, _present, _failed, _disposed;
        /// <summary>
        /// _assetStep counts the shared preparation stages already run (0 to 4). _frame holds the
        /// last frame Tick ran, so a second call in the same frame does nothing.
        /// </summary>
        private int _assetStep = 0, _frame = -1;
        /// <summary>
        /// Unscaled time at which the next animation update may run; it keeps animation at a 0.05
        /// second interval even when Tick is called every frame.
        /// </summary>
        private float _nextAnimation;

        internal string ActivationHint { get; set; } = "";
        /// <summary>
        /// Receives the offer id when the local player interacts with a finished shrine.
        /// </summary>
        internal Action<string> InteractOffer { get; set; }

        /// <summary>
        /// Per-offer state. Root and its children are filled in gradually by BuildStep, so any of
        /// the transform, light or particle references can still be null while Step is below
        /// OfferSteps.
        /// </summary>
        private sealed class Offer
        {
            internal RiftBloodmistVisualOffer Data;
            internal GameObject Root;
            internal Transform Heart, Halo, MistFloor;
            internal Light Light;
            internal ParticleSystem Vapor, GroundVapor;
            /// <summary>
            /// Number of BuildStep stages completed; 8 means the shrine is interactive.
            /// </summary>
            internal int Step;
            /// <summary>
            /// Set when a build stage threw; the offer is then never built again and never offered
            /// for interaction until SyncOffers drops it or Clear runs.
            /// </summary>
            internal bool Failed;
        }

        internal RiftBloodmistPresentation(ManualLogSource log) { _log = log; }

        /// <summary>
        /// Reconciles the tracked offers with the given list, looking only at its first eight
        /// entries. Offers that have left that window are destroyed. New non-blank ids get an empty
        /// Offer that Tick builds later. Ids already tracked keep their built objects and their
        /// original Data, even if the new entry's position or yaw differs. A repeated id within the
        /// list is added only once.
        /// </summary>
        internal void SyncOffers(IReadOnlyList<RiftBloodmistVisualOffer> offers)
        {
            if (_disposed) return;
            _remove.Clear();
            foreach (KeyValuePair<string, Offer> pair in _offers)
            {
                bool found = false;
                // Linear scan per tracked offer; with at most eight entries on each side this
                // costs at most 64 comparisons.
                for (int i = 0; i < offers.Count && i < OfferSteps; i++)
                    if (string.Equals(offers[i].Id, pair.Key, StringComparison.Ordinal)) { found = true; break; }
                if (!found) _remove.Add(pair.Key);
            }
            foreach (string id in _remove)
            {
                Offer offer = _offers[id];
                // Destroying the offer root also removes its colliders, light and particle
                // systems, because they are all its children.
                if (offer.Root != null) UnityEngine.Object.Destroy(offer.Root);
                _offers.Remove(id);
            }
            for (int i = 0; i < offers.Count && i < OfferSteps; i++)
            {
                RiftBloodmistVisualOffer next = offers[i];
                if (string.IsNullOrWhiteSpace(next.Id)) continue;
                if (_offers.ContainsKey(next.Id)) continue;
                _offers.Add(next.Id, new Offer { Data = next });
            }
        }

        /// <summary>
        /// Switches between the two modes. When true, the shrines are hidden and the
        /// viewer-following atmosphere is shown; when false, the reverse.
        /// </summary>
        internal void SetActive(bool active) { _active = active; }

        /// <summary>
        /// Per-frame driver. Each call does at most one of: a shared preparation step, one shrine
        /// build step, or building the atmosphere. It then updates visibility, and only afterwards
        /// animates, throttled. Preparation returns early, so shrines never start building before
        /// their meshes and materials exist.
        /// </summary>
        internal void Tick(Vector3 viewer, bool present)
        {
            if (_disposed || _frame == Time.frameCount) return;
            _frame = Time.frameCount;

            // The previous presence value is needed so that offer mist is cleared only on the
            // transition to absent, not on every absent frame.
            bool wasPresent = _present;
            _present = present;
            if (_root != null) _root.SetActive(present);
            if (!present)
            {
                if (wasPresent) foreach (Offer offer in _offers.Values) StopOfferMist(offer);
                // StopEmittingAndClear removes particles already in the air, so no mist is left
                // hanging when the viewer comes back.
                if (_mist != null && _mist.isPlaying) _mist.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                return;
            }
            // Nothing is built without a real graphics device. After a caught failure, presence
            // toggling above still runs, but no further building or animation happens until Clear.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || _failed) return;

            try
            {
                // Only steps 0 and 1 (root, lease, texture and vapor materials) are needed for the
                // atmosphere, so active mode stops preparing at 2. Shrines also need the meshes
                // and the statue-based heart material from steps 2 and 3. If active mode later
                // switches off, preparation resumes at step 2.
                if ((_offers.Count > 0 || _active) && _assetStep < (_active ? 2 : 4)) { PrepareStep(); return; }
                if (_root == null) return;
                bool built = false;
                foreach (Offer offer in _offers.Values)
                {
                    // Shrines within 120 units are built and shown; the squared distance (14,400)
                    // avoids a square root. For example, a viewer 100 units away gives 10,000,
                    // which counts as near.
                    bool near = (viewer - offer.Data.Position).sqrMagnitude < 120f * 120f;
                    if (offer.Root != null)
                    {
                        // In active mode every shrine is hidden regardless of distance.
                        bool show = !_active && near;
                        // Mist is cleared before the root is deactivated, so stale particles do
                        // not reappear when the root is shown again.
                        if (!show && offer.Root.activeSelf) StopOfferMist(offer);
                        offer.Root.SetActive(show);
                        // Only finished shrines restart their vapor, because both particle systems
                        // exist only after build stages 5 and 6.
                        if (show && offer.Step >= OfferSteps)
                        {
                            if (offer.Vapor != null && !offer.Vapor.isPlaying) offer.Vapor.Play(false);
                            if (offer.GroundVapor != null && !offer.GroundVapor.isPlaying) offer.GroundVapor.Play(false);
                        }
                    }
                    // The built flag limits construction to one stage of one offer per Tick,
                    // across all offers. For example, two nearby offers with eight stages each
                    // take sixteen ticks to finish.
                    if (!_active && near && !offer.Failed && offer.Step < OfferSteps && !built)
                    {
                        // A failing stage marks only that offer as failed and destroys its partial
                        // objects; other offers and the shared assets stay usable.
                        try { BuildStep(offer); } catch (Exception ex)
                        {
                            offer.Failed = true;
                            if (offer.Root != null) UnityEngine.Object.Destroy(offer.Root);
                            _log.LogWarning("Beyond Bloodmist shrine art unavailable for " + offer.Data.Id + ": " + ex.Message);
                        }
                        built = true;
                    }
                }
                // The atmosphere is built only on a tick in which no shrine stage ran, and then
                // Tick returns, so building stays at one piece of work per frame.
                if (_active && _atmosphere == null && !built) { BuildAtmosphere(viewer); return; }
                if (_atmosphere != null)
                {
                    _atmosphere.SetActive(_active);
                    // The cloud is re-centred on the viewer every tick. Its particles simulate in
                    // local space, so the whole 42 by 5 by 42 box moves with the viewer.
                    _atmosphere.transform.position = viewer + Vector3.up * 1.1f;
                    if (_active && _mist != null && !_mist.isPlaying) _mist.Play(false);
                }
                if (Time.unscaledTime < _nextAnimation) return;
                _nextAnimation = Time.unscaledTime + 0.05f;
                float t = Time.unscaledTime;
                foreach (Offer offer in _offers.Values)
                {
                    if (offer.Root == null || !offer.Root.activeInHierarchy) continue;
                    // Scale pulse between 0.935 and 1.065 at 2.1 radians per second, the same
                    // phase as the light flicker below.
                    float ring = 1f + 0.065f * Mathf.Sin(t * 2.1f);
                    if (offer.Heart != null)
                    {
                        // The heart bobs 0.065 up and down around its build height of 1.76, at 1.4
                        // radians per second.
                        offer.Heart.localPosition = new Vector3(0f, 1.76f + 0.065f * Mathf.Sin(t * 1.4f), 0.12f);
                        offer.Heart.localRotation = Quaternion.Euler(0f, t * 16f, 9f);
                        offer.Heart.localScale = Vector3.one * ring;
                    }
                    if (offer.Halo != null) offer.Halo.localRotation = HaloTilt * Quaternion.AngleAxis(-t * 8f, Vector3.up);
                    // Flicker between 0.75 and 1.15, multiplied by a distance fade. The fade is 1
                    // up to 20 units, falls linearly, and is 0 from 28 units. For example, at 24
                    // units it is (28 - 24) / 8 = 0.5.
                    if (offer.Light != null) offer.Light.intensity = (.95f + .2f * Mathf.Sin(t * 2.1f)) * Mathf.Clamp01((28f - Vector3.Distance(viewer, offer.Data.Position)) / 8f);
                }
            }
            catch (Exception ex)
            {
                // Any failure outside a single offer's build disables the whole presentation until
                // Clear and hides what was already built.
                _failed = true;
                if (_root != null) _root.SetActive(false);
                _log.LogWarning("Beyond optional Bloodmist presentation unavailable; expedition authority unchanged: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the closest finished, visible shrine within range. It starts best at range
        /// squared, so only offers at or inside the range qualify. When two offers are equally
        /// close, the later one in enumeration replaces the earlier. An empty id means no shrine
        /// was found, which is safe because SyncOffers never stores blank ids.
        /// </summary>
        internal bool TryNearest(Vector3 player, out string offerId, out Vector3 position, float range = 3f)
        {
            offerId = ""; position = default;
            if (_disposed || !_present || _active) return false;
            float best = range * range;
            foreach (Offer offer in _offers.Values)
            {
                float d = (player - offer.Data.Position).sqrMagnitude;
                if (offer.Failed || offer.Step < OfferSteps || offer.Root == null || !offer.Root.activeInHierarchy || d > best) continue;
                best = d; offerId = offer.Data.Id; position = offer.Data.Position;
            }
            return offerId.Length > 0;
        }

        /// <summary>
        /// Every condition here is rechecked on each interaction, including a 3 unit
        /// squared-distance test (9) from the local player's own position rather than from the
        /// viewer position passed to Tick.
        /// </summary>
        internal bool CanInteractOffer(string id)
        {
            if (_disposed || _failed || !_present || _active || InteractOffer == null) return false;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return false;
            if (!_offers.TryGetValue(id, out Offer offer) || offer.Failed || offer.Step < OfferSteps ||
                offer.Root == null || !offer.Root.activeInHierarchy) return false;
            return (player.transform.position - offer.Data.Position).sqrMagnitude <= 3f * 3f;
        }

        internal bool Interact(string id, Humanoid user)
        {
            // Only the game's local player can trigger the callback; for other users this returns
            // false without calling it.
            if (user != Player.m_localPlayer || !CanInteractOffer(id)) return false;
            InteractOffer?.Invoke(id);
            return true;
        }

        /// <summary>
        /// Runs one shared preparation stage. The post-increment advances _assetStep before the
        /// stage body runs, so a stage that throws is not retried. The exception reaches Tick,
        /// which marks the whole presentation failed.
        /// </summary>
        private void PrepareStep()
        {
            switch (_assetStep++)
            {
                case 0:
                    _root = new GameObject("Beyond exact Rift Bloodmist presentation");
                    // The lease must exist before step 3 and before any CopyStatic call, since
                    // both resolve native prefabs through it.
                    _session = RiftRoomSessionCache.Acquire();
                    break;
                case 1:
                    _soft = Own(SoftTexture());
                    _glow = CosmicPortalAssets.Native("Additive");
                    // Copies the native additive material with a plain white texture, so the tint
                    // alone gives the glowing rune colour.
                    _glow = Own(new Material(_glow) { name = "Beyond Bloodmist crimson rune light", mainTexture = Texture2D.whiteTexture });
                    Tint(_glow, new Color(.72f, .045f, .08f, .8f));
                    _vapor = CosmicPortalAssets.Native("Alpha Blended");
                    _vapor = Own(new Material(_vapor) { name = "Beyond Bloodmist soft crimson vapor", mainTexture = _soft });
                    Tint(_vapor, new Color(.65f, .16f, .2f, .5f));
                    // A copy of the vapor material with a near-white tint and texture scale and
                    // offset reset; the particle start colours of the heart mist supply its red.
                    _heartVapor = Own(new Material(_vapor) { name = "Beyond Heart visible crimson vapor", mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero });
                    Tint(_heartVapor, new Color(1f, 1f, 1f, .7f));
                    break;
                case 2:
                    _heartMesh = Own(HeartMesh());
                    _haloMesh = Own(RuneHalo());
                    break;
                case 3:
                    // The heart material is derived from the statue's own material, so it is
                    // likely to render with the same shader as the stone it floats over.
                    GameObject statue = _session.Assets.Resolve("Morkhalla_Statue_base");
                    if (statue is null) throw new InvalidOperationException("Audited Morkhalla statue source is not ready.");
                    Material sourceMaterial = null;
                    MeshRenderer[] renderers = statue.GetComponentsInChildren<MeshRenderer>(true);
                    // Takes the first non-null shared material found across all renderers,
                    // including inactive ones.
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        foreach (Material material in renderers[i].sharedMaterials)
                            if (material != null) { sourceMaterial = material; break; }
                        if (sourceMaterial != null) break;
                    }
                    if (sourceMaterial == null) throw new InvalidOperationException("Native carved statue has no material.");
                    _heartMaterial = Own(new Material(sourceMaterial) { name = "Beyond faceted bloodstone Heart", mainTexture = Texture2D.whiteTexture });
                    Tint(_heartMaterial, new Color(.34f, .025f, .055f));
                    // Emission is enabled only when the shader has an emission colour; the colour
                    // is multiplied by 1.5 to push it above normal brightness.
                    if (_heartMaterial.HasProperty("_EmissionColor"))
                    {
                        _heartMaterial.EnableKeyword("_EMISSION");
                        _heartMaterial.SetColor("_EmissionColor", new Color(.9f, .025f, .065f) * 1.5f);
                    }
                    // Disables the snow and rain surface keywords so that weather overlays are not
                    // applied to the heart.
                    _heartMaterial.DisableKeyword("_ADDSNOW_ON");
                    _heartMaterial.DisableKeyword("_ADDRAIN_ON");
                    break;
            }
        }

        /// <summary>
        /// Builds one stage of a shrine and increments Step first, so a throwing stage marks the
        /// offer failed in Tick and is never retried. Stages 0 to 6 place parts, and the default
        /// stage (7) finishes the shrine, so Step reaches 8.
        /// </summary>
        private void BuildStep(Offer offer)
        {
            switch (offer.Step++)
            {
                case 0:
                    GameObject group = new GameObject("Bloodmist Heart shrine " + offer.Data.Id);
                    // Created inactive. The next Tick activates it once the offer is near and
                    // active mode is off, so later parts appear as each stage adds them.
                    group.SetActive(false);
                    group.transform.SetParent(_root.transform, false);
                    // SurfaceBase throws if the ground is missing, steep or uneven, which fails
                    // this offer before any art is made.
                    group.transform.SetPositionAndRotation(SurfaceBase(offer.Data.Position), Quaternion.Euler(0f, offer.Data.Yaw, 0f));
                    offer.Root = group;
                    break;
                case 1:
                    // The statue base is fitted into a 1.62 by 0.64 by 1.32 box, sunk 0.1 below
                    // the shrine origin.
                    CopyStatic(offer.Root.transform, "Morkhalla_Statue_base", new Vector3(1.62f, .64f, 1.32f), new Vector3(0f, -.1f, 0f), Quaternion.identity);
                    break;
                case 2:
                    // The carved face piece is fitted to 1.08 by 2.25 by 0.68 and set 0.34 up and
                    // 0.24 back, standing on the base.
                    CopyStatic(offer.Root.transform, "Morkhalla_StatuePieceFace", new Vector3(1.08f, 2.25f, .68f), new Vector3(0f, .34f, -.24f), Quaternion.identity);
                    break;
                case 3:
                    offer.Heart = Draw(offer.Root.transform, "Suspended faceted bloodstone", _heartMesh, _heartMaterial).transform;
                    offer.Heart.localPosition = new Vector3(0f, 1.76f, .12f);
                    // The glowing core is a child of the heart, so it inherits the bob, spin and
                    // pulse that Tick applies to the heart.
                    Transform core = Draw(offer.Heart, "Luminous Heart fracture", _heartMesh, _glow).transform;
                    core.localScale = new Vector3(.36f, .78f, .36f); core.localPosition = Vector3.forward * .12f;
                    break;
                case 4:
                    offer.Halo = Draw(offer.Root.transform, "Orbiting crimson carved rune halo", _haloMesh, _glow).transform;
                    offer.Halo.localPosition = new Vector3(0f, 1.76f, .36f); offer.Halo.localRotation = HaloTilt;
                    GameObject light = new GameObject("Quiet bloodstone light");
                    light.transform.SetParent(offer.Root.transform, false);
                    light.transform.localPosition = new Vector3(0f, 1.7f, .35f);
                    offer.Light = light.AddComponent<Light>();
                    // A short-range point light without shadows; Tick overwrites its intensity on
                    // each animation update.
                    offer.Light.type = LightType.Point; offer.Light.color = new Color(1f, .035f, .065f);
                    offer.Light.range = 4.3f; offer.Light.shadows = LightShadows.None; offer.Light.intensity = 1f;
                    break;
                case 5:
                    // An empty transform 0.16 above the shrine base, used only as the collision
                    // plane that stops the falling vapor.
                    GameObject floorGroup = new GameObject("Heart vapor support plane");
                    floorGroup.transform.SetParent(offer.Root.transform, false);
                    floorGroup.transform.localPosition = Vector3.up * .16f;
                    offer.MistFloor = floorGroup.transform;
                    // Heart vapor with at most 84 particles at 16 per second and 4.2 to 6 second
                    // lives. The steady count is about 16 × 5.1 ≈ 82, close to the cap.
                    offer.Vapor = Vapor(offer.Root.transform, "Dark crimson falling Heart vapor", 84, new Vector3(.42f, .18f, .42f), .38f, .85f, 6f, 16f, _heartVapor);
                    offer.Vapor.transform.localPosition = new Vector3(0f, 1.55f, .12f);
                    ParticleSystem.MainModule upward = offer.Vapor.main;
                    // With start speed zero, all motion comes from the velocity module below: a
                    // slow fall of 0.34 per second plus a slight outward push.
                    upward.startSpeed = 0f;
                    upward.startColor = new Color(.65f, .04f, .09f, .85f);
                    ParticleSystem.VelocityOverLifetimeModule upwardVelocity = offer.Vapor.velocityOverLifetime;
                    upwardVelocity.enabled = true;
                    upwardVelocity.space = ParticleSystemSimulationSpace.Local;
                    upwardVelocity.y = -.34f;
                    upwardVelocity.radial = .13f;
                    GroundVapor(offer.Vapor, offer.MistFloor);
                    ShapeHeartVapor(offer.Vapor);
                    break;
                case 6:
                    // Ground mist with at most 144 particles at 22 per second and 4.9 to 7 second
                    // lives, about 131 alive at steady state.
                    offer.GroundVapor = Vapor(offer.Root.transform, "Low spreading dark-red Heart mist", 144, Vector3.one, .85f, 1.45f, 7f, 22f, _heartVapor);
                    offer.GroundVapor.transform.localPosition = new Vector3(0f, .28f, .12f);
                    ParticleSystem.MainModule spreading = offer.GroundVapor.main;
                    spreading.startSpeed = 0f;
                    spreading.startColor = new Color(.45f, .025f, .055f, .85f);
                    ParticleSystem.ShapeModule ground = offer.GroundVapor.shape;
                    ground.shapeType = ParticleSystemShapeType.Circle;
                    ground.radius = .28f;
                    ground.radiusThickness = 1f;
                    ground.scale = Vector3.one;
                    // Turns the emission circle 90 degrees about X, so the ring of emitters is not
                    // in the shape's default plane.
                    ground.rotation = new Vector3(90f, 0f, 0f);
                    ParticleSystem.VelocityOverLifetimeModule velocity = offer.GroundVapor.velocityOverLifetime;
                    velocity.enabled = true;
                    velocity.space = ParticleSystemSimulationSpace.Local;
                    // Radial speed spreads the mist outward from the 0.28 circle, while the small
                    // orbital term swirls it about the vertical axis and the small negative y
                    // keeps it low.
                    velocity.radial = .5f;
                    velocity.orbitalY = .08f;
                    velocity.y = -.02f;
                    GroundVapor(offer.GroundVapor, offer.MistFloor);
                    ShapeHeartVapor(offer.GroundVapor);
                    break;
                default:
                    GameObject prompt = new GameObject("Beyond Bloodmist Heart native hover");
                    prompt.transform.SetParent(offer.Root.transform, false);
                    // The interaction collider relies on the game's named nonsolid layer; if the
                    // layer does not exist, the stage throws and the offer fails instead of
                    // getting an unreachable prompt.
                    int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
                    if (nonsolid < 0) throw new InvalidOperationException("Native nonsolid interaction layer is unavailable.");
                    prompt.layer = nonsolid;
                    BoxCollider collider = prompt.AddComponent<BoxCollider>();
                    // The box roughly covers the statue and heart, from near the ground up to
                    // about 2.6 units.
                    collider.center = new Vector3(0f, 1.28f, -.05f);
                    collider.size = new Vector3(1.66f, 2.65f, 1.38f);
                    collider.contactOffset = .005f;
                    // The hover component is given this presentation and the offer id, presumably
                    // routing back to CanInteractOffer and Interact for this id.
                    prompt.AddComponent<RiftBloodmistHeartInteraction>().Initialize(this, offer.Data.Id);
                    offer.Root.SetActive(true);
                    // Both vapor systems exist by now because stages 5 and 6 succeeded; this is
                    // where a finished shrine first starts its mist.
                    offer.Vapor.Play(false); offer.GroundVapor.Play(false);
                    break;
            }
        }

        /// <summary>
        /// Non-throwing wrapper that lets callers test a shrine position ahead of time using the
        /// same ground rules as building.
        /// </summary>
        internal static bool TryGround(Vector3 requested, out Vector3 supported)
        {
            try { supported = SurfaceBase(requested); return true; }
            catch (InvalidOperationException) { supported = default; return false; }
        }

        /// <summary>
        /// Casts five rays straight down at the centre and at four corners offset ±0.65 in X and
        /// ±0.5 in Z. The offsets are world axes, not rotated by the shrine yaw. Each ray starts
        /// 1.5 above the point and reaches 3 units, so it finds surfaces within 1.5 above or below.
        /// </summary>
        private static Vector3 SurfaceBase(Vector3 requested)
        {
            int layers = LayerMask.GetMask("static_solid", "terrain", "piece", "Default", "Default_small");
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            for (int i = 0; i < 5; i++)
            {
                Vector3 offset = i == 0 ? Vector3.zero : i == 1 ? new Vector3(-.65f, 0f, -.5f)
                    : i == 2 ? new Vector3(.65f, 0f, -.5f) : i == 3 ? new Vector3(-.65f, 0f, .5f) : new Vector3(.65f, 0f, .5f);
                // Any miss fails the spot, as does a normal with y below 0.55 (steeper than about
                // 57 degrees) or a hit more than 1.2 from the requested height.
                if (!Physics.Raycast(requested + offset + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3f, layers,
                        QueryTriggerInteraction.Ignore) || hit.normal.y < .55f || Mathf.Abs(hit.point.y - requested.y) > 1.2f)
                    throw new InvalidOperationException("Bloodmist shrine has no supported clear local collision footprint.");
                low = Mathf.Min(low, hit.point.y); high = Mathf.Max(high, hit.point.y);
            }
            // Rejects the spot if the corner hits span more than 0.48 in height. For example, hits
            // at 10.0, 10.2, 10.3, 10.1 and 10.4 span 0.4 and pass, giving a base height of 10.0 −
            // 0.16 = 9.84.
            if (high - low > .48f) throw new InvalidOperationException("Bloodmist shrine local support is too uneven.");
            // The base uses the lowest hit and sinks a further 0.16, so the statue does not float
            // above the lowest support point.
            return new Vector3(requested.x, low - .16f, requested.z);
        }

        /// <summary>
        /// Copies the visible meshes of a native prefab into new render-only objects with no
        /// colliders or components beyond mesh filter and renderer. The copy is scaled so its
        /// visible bounds match size exactly, and its bottom-centre sits at bottom under parent.
        /// </summary>
        private void CopyStatic(Transform parent, string prefab, Vector3 size, Vector3 bottom, Quaternion rotation)
        {
            GameObject source = _session.Assets.Resolve(prefab) ?? throw new InvalidOperationException("Missing audited native shrine asset " + prefab);
            MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>(true);
            // Requires 1 to 64 mesh filters in the source prefab.
            if (filters.Length == 0 || filters.Length > 64) throw new InvalidOperationException("Native shrine static mesh count is unsupported.");
            HashSet<Renderer> hiddenLod = new HashSet<Renderer>();
            // Collects renderers that appear only in lower-detail LOD levels, so that only the
            // level-0 meshes are copied and the copies never overlap.
            foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                HashSet<Renderer> visible = new HashSet<Renderer>();
                if (lods.Length > 0) foreach (Renderer renderer in lods[0].renderers) if (renderer != null) visible.Add(renderer);
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer renderer in lods[i].renderers) if (renderer != null && !visible.Contains(renderer)) hiddenLod.Add(renderer);
            }
            bool haveBounds = false;
            Bounds bounds = default;
            // Measures visible bounds in the prefab root's local space by transforming all eight
            // corners of each mesh's local bounds. This includes rotated and scaled child meshes.
            foreach (MeshFilter source_filter in filters)
            {
                MeshRenderer renderer = source_filter.GetComponent<MeshRenderer>();
                if (source_filter.sharedMesh == null || renderer == null || hiddenLod.Contains(renderer) || !renderer.enabled || !NativeVisible(source_filter.transform, source.transform)) continue;
                Bounds local = source_filter.sharedMesh.bounds;
                Matrix4x4 m = source.transform.worldToLocalMatrix * source_filter.transform.localToWorldMatrix;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c select the minus or plus extent on X, Y and Z, giving
                    // the eight corners.
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 point = m.MultiplyPoint3x4(corner);
                    if (!haveBounds) { bounds = new Bounds(point, Vector3.zero); haveBounds = true; }
                    else bounds.Encapsulate(point);
                }
            }
            // A missing or paper-thin bounds box would make the scale division below blow up, so
            // it throws.
            if (!haveBounds || bounds.size.x < .01f || bounds.size.y < .01f || bounds.size.z < .01f)
                throw new InvalidOperationException("Native shrine has no visible static bounds.");
            GameObject group_node = new GameObject("Render-only native carved " + prefab);
            group_node.transform.SetParent(parent, false);
            group_node.transform.localPosition = bottom;
            group_node.transform.localRotation = rotation;
            // Scales each axis independently to the target box. For example, visible bounds 3.24
            // wide and a target of 1.62 give an X scale of 0.5.
            group_node.transform.localScale = new Vector3(size.x / bounds.size.x, size.y / bounds.size.y, size.z / bounds.size.z);
            // Bottom-centre of the bounds. Subtracting it from each child position puts the group
            // origin at the base of the carving.
            Vector3 pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            foreach (MeshFilter source_filter in filters)
            {
                MeshRenderer source_renderer = source_filter.GetComponent<MeshRenderer>();
                // The same filter as in the bounds pass, so exactly the meshes that were measured
                // are copied.
                if (source_filter.sharedMesh == null || source_renderer == null || hiddenLod.Contains(source_renderer) || !source_renderer.enabled || !NativeVisible(source_filter.transform, source.transform)) continue;
                Matrix4x4 m = source.transform.worldToLocalMatrix * source_filter.transform.localToWorldMatrix;
                GameObject child = new GameObject("Static carved surface", typeof(MeshFilter), typeof(MeshRenderer));
                child.transform.SetParent(group_node.transform, false);
                child.transform.localPosition = m.MultiplyPoint3x4(Vector3.zero) - pivot;
                // Each child takes position, rotation and scale from its matrix relative to the
                // prefab root. The group's non-uniform scale is applied on top of this.
                child.transform.localRotation = m.rotation; child.transform.localScale = m.lossyScale;
                child.GetComponent<MeshFilter>().sharedMesh = source_filter.sharedMesh;
                MeshRenderer renderer = child.GetComponent<MeshRenderer>();
                Material[] materials = source_renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    // The first time a source material is seen, a grey, non-emissive, low-gloss
                    // stone copy without weather keywords is made and cached; later meshes reuse
                    // it.
                    if (!_stoneMaterials.TryGetValue(materials[i], out Material stone))
                    {
                        stone = Own(new Material(materials[i]) { name = "Beyond Bloodmist dry carved stone", enableInstancing = true });
                        Tint(stone, new Color(.16f, .15f, .17f));
                        if (stone.HasProperty("_EmissionColor")) stone.SetColor("_EmissionColor", Color.black);
                        stone.DisableKeyword("_EMISSION");
                        if (stone.HasProperty("_Glossiness")) stone.SetFloat("_Glossiness", .12f);
                        stone.DisableKeyword("_ADDSNOW_ON"); stone.DisableKeyword("_ADDRAIN_ON");
                        _stoneMaterials.Add(materials[i], stone);
                    }
                    materials[i] = stone;
                }
                // The replaced array must be assigned back to the renderer for the stone copies to
                // take effect.
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
        }

        /// <summary>
        /// True when every object from node up to, but not including, root is active in its own
        /// right. It is used because prefab children can be inactive even though their renderer is
        /// enabled.
        /// </summary>
        private static bool NativeVisible(Transform node, Transform root)
        {
            for (Transform current = node; current != null && current != root; current = current.parent)
                if (!current.gameObject.activeSelf) return false;
            return true;
        }

        private static void StopOfferMist(Offer offer)
        {
            if (offer.Vapor != null) offer.Vapor.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (offer.GroundVapor != null) offer.GroundVapor.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Makes the particles collide with the plane of the support transform, with no bounce, no
        /// speed damping and no lifetime loss. Falling vapor therefore stops at the plane instead
        /// of dropping through the floor. The 0.1 radius scale lets particles sink most of their
        /// size into the plane.
        /// </summary>
        private static void GroundVapor(ParticleSystem particles, Transform support)
        {
            ParticleSystem.CollisionModule collision = particles.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.Planes;
            collision.SetPlane(0, support);
            collision.bounce = 0f;
            collision.dampen = 0f;
            collision.lifetimeLoss = 0f;
            collision.minKillSpeed = 0f;
            collision.radiusScale = .1f;
            collision.sendCollisionMessages = false;
        }

        /// <summary>
        /// Replaces the fade gradient set by Vapor: alpha rises to 0.9 within the first 10 percent
        /// of life, eases to 0.75 by 65 percent, then fades to 0. Meanwhile size grows from 0.7 to
        /// 1.7 times the start size.
        /// </summary>
        private static void ShapeHeartVapor(ParticleSystem particles)
        {
            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .7f), new Keyframe(.3f, 1.1f), new Keyframe(1f, 1.7f)));
            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.9f, .1f), new GradientAlphaKey(.75f, .65f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
        }

        /// <summary>
        /// Creates the viewer-following cloud under _root with the default vapor material. It holds
        /// at most 144 particles at 17 per second with 5.25 to 7.5 second lives, about 108 alive at
        /// steady state. It drifts slowly along X and Z.
        /// </summary>
        private void BuildAtmosphere(Vector3 viewer)
        {
            _atmosphere = new GameObject("Local current Rift Bloodmist atmosphere");
            _atmosphere.transform.SetParent(_root.transform, false);
            _atmosphere.transform.position = viewer + Vector3.up * 1.1f;
            _mist = Vapor(_atmosphere.transform, "Bounded crimson Rift vapor", 144, new Vector3(42f, 5f, 42f), 2.8f, 6.2f, 7.5f, 17f);
            // Local simulation space makes existing particles move with the atmosphere object as
            // Tick moves it to the viewer.
            ParticleSystem.MainModule main = _mist.main; main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startColor = new Color(.8f, .16f, .23f, .13f);
            ParticleSystem.VelocityOverLifetimeModule velocity = _mist.velocityOverLifetime;
            velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = .32f; velocity.z = .12f;
            _mist.Play(false);
        }

        /// <summary>
        /// Creates a looping box-shaped particle system, configured while its object is inactive
        /// and activated only at the end. It does not play until a caller calls Play, because
        /// playOnAwake is off. Particles live between 70 and 100 percent of life. When material is
        /// null, the shared _vapor material is used.
        /// </summary>
        private ParticleSystem Vapor(Transform parent, string name, int maximum, Vector3 box, float small, float large, float life, float rate, Material material = null)
        {
            GameObject node = new GameObject(name);
            node.SetActive(false);
            node.transform.SetParent(parent, false);
            ParticleSystem ps = node.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false; main.loop = true; main.duration = 8f; main.maxParticles = maximum;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * .7f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(small, large);
            main.startSpeed = .08f; main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(.8f, .12f, .18f, .24f); main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Pause culling stops simulating the system while it is off screen.
            main.cullingMode = ParticleSystemCullingMode.Pause;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box; shape.scale = box;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = rate;
            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.7f, .22f), new GradientAlphaKey(.5f, .65f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            ParticleSystem.CollisionModule collision = ps.collision;
            // Collision and trigger start disabled; GroundVapor turns collision back on for the
            // two shrine systems.
            collision.enabled = false;
            ParticleSystem.TriggerModule trigger = ps.trigger;
            trigger.enabled = false;
            ParticleSystemRenderer renderer = node.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material ?? _vapor;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Caps each billboard at 0.2 of the screen size, so large particles close to the
            // camera cannot fill the view.
            renderer.maxParticleSize = .2f;
            node.SetActive(true);
            return ps;
        }

        /// <summary>
        /// Creates a mesh child that casts and receives no shadows; it is used for the glowing
        /// heart, core and halo.
        /// </summary>
        private static MeshRenderer Draw(Transform parent, string name, Mesh mesh, Material material)
        {
            GameObject node = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            node.transform.SetParent(parent, false);
            node.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = node.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>
        /// Sets whichever of the two common tint properties the shader has; a shader with neither
        /// is left unchanged.
        /// </summary>
        private static void Tint(Material material, Color color)
        {
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
        }

        /// <summary>
        /// Creates a 48 by 48 white texture whose alpha is a soft disc. With r² = dx² + dy², alpha
        /// is (1 − r²)² times Perlin noise between 0.68 and 1. For example, at r = 0.5 alpha is
        /// 0.5625 times the noise, about 0.38 to 0.56. It is zero at r = 1 and beyond.
        /// </summary>
        private static Texture2D SoftTexture()
        {
            const int s = 48; Color[] p = new Color[s * s];
            for (int y = 0; y < s; y++) for (int x = 0; x < s; x++)
            {
                float dx = (x - (s - 1) * .5f) / ((s - 1) * .5f), dy = (y - (s - 1) * .5f) / ((s - 1) * .5f);
                float d = Mathf.Clamp01(1f - dx * dx - dy * dy);
                float noise = .68f + .32f * Mathf.PerlinNoise(x / 9f + 7f, y / 11f + 21f);
                p[y * s + x] = new Color(1f, 1f, 1f, d * d * noise);
            }
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "Beyond original soft Bloodmist vapor" };
            // Apply with makeNoLongerReadable set to true releases the CPU-side pixel copy after
            // upload.
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp; t.SetPixels(p); t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Creates a seven-sided double pyramid with its tip at 0.51 and its lower point at −0.43.
        /// The rim is an ellipse of radii 0.25 and 0.21 at height 0.08 with a small wave. Each
        /// triangle gets its own three vertices, 42 in all, so RecalculateNormals gives flat,
        /// faceted shading.
        /// </summary>
        private static Mesh HeartMesh()
        {
            List<Vector3> v = new List<Vector3>(); List<int> f = new List<int>();
            void Face(Vector3 a, Vector3 b, Vector3 c) { int i = v.Count; v.Add(a); v.Add(b); v.Add(c); f.Add(i); f.Add(i + 1); f.Add(i + 2); }
            Vector3 top = new Vector3(0f, .51f, 0f), lower = new Vector3(0f, -.43f, 0f);
            for (int i = 0; i < 7; i++)
            {
                float a = i * Mathf.PI * 2f / 7f, b = (i + 1) * Mathf.PI * 2f / 7f;
                Vector3 left = new Vector3(Mathf.Cos(a) * .25f, .08f + Mathf.Sin(a * 3f) * .025f, Mathf.Sin(a) * .21f);
                Vector3 right = new Vector3(Mathf.Cos(b) * .25f, .08f + Mathf.Sin(b * 3f) * .025f, Mathf.Sin(b) * .21f);
                // Lower faces list the two rim points in the opposite order to the upper ones,
                // because they are seen from the other side of the rim.
                Face(top, left, right); Face(lower, right, left);
            }
            Mesh m = new Mesh { name = "Beyond original suspended faceted bloodstone", vertices = v.ToArray(), triangles = f.ToArray() };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }

        /// <summary>
        /// Creates a ring of 16 angular rune marks at radius 0.66 in the XZ plane. Each mark has a
        /// radial stroke and a slanted stroke, and every other mark has a third stroke: 40 strokes
        /// and 160 vertices in all.
        /// </summary>
        private static Mesh RuneHalo()
        {
            List<Vector3> v = new List<Vector3>(); List<int> f = new List<int>();
            void Stroke(Vector3 a, Vector3 b, float width)
            {
                Vector3 side = Vector3.Cross((b - a).normalized, Vector3.up) * width;
                int i = v.Count;
                v.Add(a - side); v.Add(a + side); v.Add(b + side); v.Add(b - side);
                // Each stroke quad is listed with both windings, so it is visible from above and
                // below. No normals are computed for this mesh.
                f.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3, i + 2, i + 1, i, i + 3, i + 2, i });
            }
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f; Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 tan = new Vector3(-radial.z, 0f, radial.x), center = radial * .66f;
                Stroke(center - radial * .085f, center + radial * .085f, .009f);
                Stroke(center, center + tan * .052f + radial * .055f, .009f);
                if ((i & 1) == 0) Stroke(center - radial * .035f, center - tan * .05f + radial * .025f, .009f);
            }
            Mesh m = new Mesh { name = "Beyond original crimson angular rune halo", vertices = v.ToArray(), triangles = f.ToArray() };
            m.RecalculateBounds(); return m;
        }

        /// <summary>
        /// Registers a created asset for destruction in Clear and returns it unchanged, so creation
        /// and registration fit in one expression.
        /// </summary>
        private T Own<T>(T asset) where T : UnityEngine.Object { _owned.Add(asset); return asset; }

        /// <summary>
        /// Destroys the root, which also removes all shrines and the atmosphere. It then destroys
        /// every owned asset, empties the offer table and stone cache, and releases the session
        /// lease. Finally it resets the flags, including _failed, so the next Tick restarts
        /// preparation from step 0. Offers must be supplied again through SyncOffers, and
        /// InteractOffer is kept.
        /// </summary>
        internal void Clear()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = _atmosphere = null; _mist = null; _offers.Clear(); _remove.Clear();
            foreach (UnityEngine.Object item in _owned) if (item != null) UnityEngine.Object.Destroy(item);
            _owned.Clear(); _stoneMaterials.Clear(); _session?.Dispose(); _session = null;
            _glow = _vapor = _heartVapor = _heartMaterial = null; _soft = null; _heartMesh = _haloMesh = null;
            _active = false; _present = false; _failed = false; _assetStep = 0; _frame = -1;
        }

        /// <summary>
        /// Idempotent. After this call every entry point returns early, and the callback is
        /// dropped.
        /// </summary>
        public void Dispose() { if (_disposed) return; Clear(); InteractOffer = null; _disposed = true; }
    }
}
