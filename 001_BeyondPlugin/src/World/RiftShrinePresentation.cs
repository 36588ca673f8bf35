/*
 * Draws Rift shrine offers as locally built scene objects and passes a player's use of them to a
 * callback. It also shows glow effects on characters that carry shrine blessings. SyncOffers
 * reconciles the stored offers against an incoming list. Tick, called each frame with the observer
 * position, builds nearby offers one step per frame, toggles their visibility and spins their
 * sigils. A finished offer gets a RiftShrineInteraction component, which asks CanInteract and
 * Interact on the owner before InteractOffer runs. TickEffects and its helpers keep static state
 * shared by all instances, scan characters a few at a time and paint their glows by active
 * blessing kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal sealed class RiftShrinePresentation : IDisposable
{
    /// <summary>
    /// Number of build steps. BuildStep advances Step from 0, and an offer counts as finished only
    /// once case 5 has succeeded.
    /// </summary>
    private const int Complete = 6;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Keyed by offer id with ordinal comparison, the same comparison SyncOffers uses to decide
    /// which ids are still present.
    /// </summary>
    private readonly Dictionary<string, Offer> _offers = new(StringComparer.Ordinal);
    /// <summary>
    /// Reused scratch list, so that removals happen after the enumeration of _offers has ended.
    /// </summary>
    private readonly List<string> _remove = new();
    /// <summary>
    /// Interaction components added to host-resolved objects outside _root. Destroying _root does
    /// not reach them, so Dispose destroys each one separately.
    /// </summary>
    private readonly List<RiftShrineInteraction> _hostInteractions = new();
    private readonly RiftShrineArt _art = new();
    private GameObject? _root;
    private bool _visible;
    private bool _disposed;
    private bool _failed;
    private bool _assemblyReported;
    /// <summary>
    /// Frame of the last Tick, so that a second call in the same frame does nothing.
    /// </summary>
    private int _frame = -1;
    private float _animateAt;
    /// <summary>
    /// Static, so every instance shares one set of character glows, keyed by the character that
    /// carries them.
    /// </summary>
    private static readonly Dictionary<Character, ActorGlow> ActorGlows = new();
    private static readonly List<Character> RemoveActors = new();
    private static Material? _actorMaterial;
    private static int _effectFrame = -1;
    private static float _effectAt;
    private static float _materialRetryAt;
    /// <summary>
    /// Round-robin cursor into Character.GetAllCharacters, kept across ticks so that successive
    /// ticks examine different characters.
    /// </summary>
    private static int _scan;
    private static long _effectWorld;

    internal RiftShrinePresentation(ManualLogSource log) => _log = log;
    internal Action<string>? InteractOffer { get; set; }
    internal Func<string, GameObject?>? ResolveHostCollider { get; set; }

    /// <summary>
    /// Only the first 256 incoming offers count, both when deciding which stored ids survive and
    /// when adding or updating entries.
    /// </summary>
    internal void SyncOffers(IReadOnlyList<RiftShrineOfferState> offers)
    {
        if (_disposed) return;
        _remove.Clear();
        foreach (var existing in _offers)
        {
            var present = false;
            for (var i = 0; i < offers.Count && i < 256; i++) if (StringComparer.Ordinal.Equals(existing.Key, offers[i].id)) { present = true; break; }
            if (!present) _remove.Add(existing.Key);
        }
        foreach (var id in _remove)
        {
            if (_offers[id].Root != null) UnityEngine.Object.Destroy(_offers[id].Root);
            _offers.Remove(id);
        }
        for (var i = 0; i < offers.Count && i < 256; i++)
        {
            var offer = offers[i];
            // Skips offers that have a blank id, a kind outside 0 to 9, or a non-finite position
            // or yaw. A stored offer with the same id is then neither updated nor removed.
            if (string.IsNullOrWhiteSpace(offer.id) || offer.kind < 0 || offer.kind > 9 || !Finite(offer.position) || !float.IsFinite(offer.yaw)) continue;
            // Position counts as unchanged within a squared distance of 0.001, about 3 cm. Yaw
            // counts as unchanged within 0.01 degrees by shortest angle, so yaws of 359.995 and 0
            // compare equal.
            if (_offers.TryGetValue(offer.id, out var existing))
            {
                // An unchanged offer is kept as is. A changed one has its art destroyed and is
                // replaced below by a fresh entry with the new Data, so it is rebuilt as a new
                // offer would be.
                if (existing.Data.descriptor == offer.descriptor && existing.Data.room == offer.room && existing.Data.kind == offer.kind && (existing.Data.position - offer.position).sqrMagnitude <= 0.001f && Mathf.Abs(Mathf.DeltaAngle(existing.Data.yaw, offer.yaw)) <= 0.01f) continue;
                if (existing.Root != null) UnityEngine.Object.Destroy(existing.Root);
            }
            // The fresh Offer starts at Step 0 with no Root, so Tick rebuilds it from the
            // beginning.
            _offers[offer.id] = new Offer { Data = new RiftShrineOfferState { id = offer.id, descriptor = offer.descriptor, room = offer.room, kind = offer.kind, position = offer.position, yaw = offer.yaw } };
        }
    }

    private static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);

    internal void Tick(Vector3 observer, bool visible)
    {
        // Runs at most once per frame. _visible is recorded before the early exits, so CanInteract
        // reflects it even when drawing is skipped.
        if (_disposed || _frame == Time.frameCount) return;
        _frame = Time.frameCount; _visible = visible;
        if (_root != null) _root.SetActive(visible);
        // Nothing is drawn without a graphics device, as on a headless server, or after an earlier
        // failure has set _failed.
        if (!visible || _failed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        try
        {
            if (_offers.Count == 0) return;
            // Shared art is prepared one PrepareStep per tick, and no offer is built until the art
            // reports Ready.
            if (!_art.Ready) { _art.PrepareStep(); return; }
            if (_root == null) { _root = new GameObject("Beyond unsaved Rift shrine presentation"); _root.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity); _root.transform.localScale = Vector3.one; }
            var builtThisFrame = false;
            foreach (var offer in _offers.Values)
            {
                // 12100 is 110 squared, so offers within 110 m of the observer are built and
                // shown.
                var withinActivation = (observer - offer.Data.position).sqrMagnitude <= 12100f;
                // A root stays hidden until every step is done, so a partly built shrine never
                // appears.
                if (offer.Root != null) offer.Root.SetActive(withinActivation && offer.Step == Complete && !offer.Failed);
                // builtThisFrame allows one build step per frame across all offers. Three new
                // offers in range therefore need eighteen frames when every step succeeds.
                if (withinActivation && !offer.Failed && offer.Step < Complete && !builtThisFrame)
                {
                    // A failing offer is marked Failed and its root destroyed, while the other
                    // offers keep building.
                    try { BuildStep(offer); }
                    catch (Exception ex) { offer.Failed = true; if (offer.Root != null) UnityEngine.Object.Destroy(offer.Root); _log.LogWarning("Beyond optional shrine art unavailable: " + ex.GetBaseException().Message); }
                    builtThisFrame = true;
                }
            }
            // Sigils update at most every 0.05 s and turn 22 degrees per second. The angle comes
            // from absolute unscaled time, so skipped updates cause no drift.
            if (Time.unscaledTime < _animateAt) return;
            _animateAt = Time.unscaledTime + 0.05f;
            foreach (var offer in _offers.Values) if (offer.Root != null && offer.Root.activeInHierarchy && offer.Sigil != null) offer.Sigil.localRotation = Quaternion.Euler(0, Time.unscaledTime * 22f, 0);
        }
        catch (Exception ex) { _failed = true; if (_root != null) _root.SetActive(false); _log.LogWarning("Beyond optional shrine presentation disabled: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Runs the step chosen by offer.Step and then increments it. Only the early return in case 5
    /// leaves Step unchanged. Exceptions propagate to Tick, which marks the offer failed.
    /// </summary>
    private void BuildStep(Offer offer)
    {
        var kind = (RiftShrineKind)offer.Data.kind;
        switch (offer.Step)
        {
            // The root is created inactive under _root, at the offer position and rotated only
            // about the vertical axis by the yaw.
            case 0:
                offer.Root = new GameObject("Beyond " + RiftShrineArt.Name(kind));
                offer.Root.SetActive(false); offer.Root.transform.SetParent(_root!.transform, false); offer.Root.transform.localScale = Vector3.one;
                offer.Root.transform.SetPositionAndRotation(offer.Data.position, Quaternion.Euler(0, offer.Data.yaw, 0));
                break;
            case 1: RiftShrineArt.Draw(offer.Root!.transform, "Original weathered split basalt", _art.Stone, _art.StoneMaterial, true); break;
            case 2: RiftShrineArt.Draw(offer.Root!.transform, "Aged gold rune channels", _art.Gold, _art.GoldMaterial, true); break;
            // The crystal transform is kept only for the one-time assembly log.
            case 3: offer.Crystal = _art.DrawCrystal(offer.Root!.transform, kind).transform; break;
            case 4:
                var sign = new GameObject("Hovering rotating circular type sigil");
                // The sigil sits 2.33 units above the offer root and is the transform that Tick
                // spins.
                sign.transform.SetParent(offer.Root!.transform, false); sign.transform.localPosition = Vector3.up * 2.33f; sign.transform.localRotation = Quaternion.identity; sign.transform.localScale = Vector3.one; offer.Sigil = sign.transform;
                RiftShrineArt.Draw(sign.transform, "Glowing circular sigil frame", _art.Sigil, _art.SigilGlow(kind), false);
                RiftShrineArt.Draw(sign.transform, "Original rotating type symbol", _art.Glyph(kind), _art.GlyphGlow(kind), false);
                break;
            case 5:
                GameObject interactionTarget;
                // On the server, the interaction goes on the object returned by
                // ResolveHostCollider. If nothing is returned yet, the step exits before Step++
                // and is retried on a later frame.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    var host = ResolveHostCollider?.Invoke(offer.Data.id);
                    if (host == null) return;
                    interactionTarget = host;
                }
                else
                {
                    // Otherwise the root itself becomes the target, with the "piece" layer and a
                    // box collider 2.6 tall centred 1.2 up. If the layer is missing, the exception
                    // makes Tick mark the offer failed.
                    var layer = LayerMask.NameToLayer("piece");
                    if (layer < 0) throw new InvalidOperationException("Native shrine interaction layer unavailable.");
                    offer.Root!.layer = layer;
                    var c = offer.Root.AddComponent<BoxCollider>(); c.center = new Vector3(0, 1.2f, 0); c.size = new Vector3(0.65f, 2.6f, 0.85f); c.contactOffset = 0.005f;
                    interactionTarget = offer.Root;
                }
                // An existing component is reused and re-initialised, so an object never gets a
                // second one. Only newly added host components are tracked for Dispose.
                var interaction = interactionTarget.GetComponent<RiftShrineInteraction>();
                if (interaction == null)
                {
                    interaction = interactionTarget.AddComponent<RiftShrineInteraction>();
                    if (interactionTarget != offer.Root) _hostInteractions.Add(interaction);
                }
                interaction.Initialize(this, offer.Data.id, kind);
                // Activated here. From the next Tick on, the range check again decides whether it
                // is shown.
                offer.Root!.SetActive(true);
                if (_art.Particle != null)
                {
                    var motes = RiftShrineArt.Motes(offer.Root.transform, _art.Particle, kind, false, 0.17f, 0.87f);
                    motes.transform.localPosition = new Vector3(0, 1.78f, 0);
                    RiftShrineArt.SocketMist(offer.Root.transform, _art.Particle, kind, true);
                }
                if (_art.Fog != null) RiftShrineArt.SocketMist(offer.Root.transform, _art.Fog, kind, false);
                // Assembly diagnostics are logged once per instance, for the first offer that
                // completes with both a crystal and a sigil.
                if (!_assemblyReported && offer.Crystal != null && offer.Sigil != null)
                {
                    _assemblyReported = true;
                    _log.LogInfo("Rift shrine completed assembly " + RiftShrineArt.Name(kind) + "; up=" + offer.Root.transform.up.ToString("F4") + "; world scale=" + offer.Root.transform.lossyScale.ToString("F4") + "; crystal local origin=" + offer.Crystal.localPosition.ToString("F4") + "; crystal origin error=" + Vector3.Distance(offer.Root.transform.position, offer.Crystal.position).ToString("F6") + "; sign local origin=" + offer.Sigil.localPosition.ToString("F4") + ". Shared authored metre coordinates; no per-part floor alignment or shield refraction.");
                }
                break;
        }
        offer.Step++;
    }

    /// <summary>
    /// Requires a live, visible presentation, a set InteractOffer, and a local player who is alive
    /// and not teleporting. The offer must also be complete, active and within 3 m (9 is 3
    /// squared).
    /// </summary>
    internal bool CanInteract(string id)
    {
        var player = Player.m_localPlayer;
        return !_disposed && !_failed && _visible && InteractOffer is not null && player != null && !player.IsDead() && !player.IsTeleporting() && _offers.TryGetValue(id, out var offer) && !offer.Failed && offer.Step == Complete && offer.Root != null && offer.Root.activeInHierarchy && (player.transform.position - offer.Data.position).sqrMagnitude <= 9f;
    }

    internal bool Interact(string id, Humanoid user)
    {
        // Only the local player can use an offer. CanInteract is checked again, so a stale hover
        // cannot fire the callback.
        if (user != Player.m_localPlayer || !CanInteract(id)) return false;
        InteractOffer?.Invoke(id);
        return true;
    }

    /// <summary>
    /// Dropping the callbacks and _visible makes CanInteract false at once, before Unity carries
    /// out the deferred destroys. The static effect state is left to ClearEffects.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _visible = false;
        InteractOffer = null;
        ResolveHostCollider = null;
        foreach (var interaction in _hostInteractions) if (interaction != null) UnityEngine.Object.Destroy(interaction);
        _hostInteractions.Clear();
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _offers.Clear(); _remove.Clear(); _art.Dispose();
    }

    /// <summary>
    /// Static and guarded by _effectFrame, so it runs once per frame however many callers there
    /// are. Beyond that guard, the work is throttled to every 0.1 s.
    /// </summary>
    internal static void TickEffects()
    {
        if (_effectFrame == Time.frameCount) return;
        _effectFrame = Time.frameCount;
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Player.m_localPlayer == null || ZNet.instance == null) { ClearEffects(); return; }
        var world = ZNet.instance.GetWorldUID();
        // Entering another world clears the glows and the material, then records the new world id.
        if (_effectWorld != world) { ClearEffects(); _effectWorld = world; }
        var now = Time.unscaledTime;
        if (now < _effectAt) return;
        _effectAt = now + 0.1f;
        try
        {
            // With an empty buff snapshot, the glows are removed but the material is kept.
            if (RiftShrineBuffs.Snapshot().Length == 0) { ClearActors(); return; }
            if (_actorMaterial == null)
            {
                // Material creation is tried at most every 10 s. An InvalidOperationException just
                // waits for the next try.
                if (now < _materialRetryAt) return;
                _materialRetryAt = now + 10f;
                try { _actorMaterial = RiftShrineArt.ParticleMaterial(false); } catch (InvalidOperationException) { return; }
            }
            RemoveActors.Clear();
            foreach (var entry in ActorGlows)
            {
                var glow = entry.Value;
                var body = entry.Key;
                // Drops the glow when the character is gone, dead or inactive, or when its glow
                // root no longer exists.
                if (body == null || body.IsDead() || glow.Root == null || !body.gameObject.activeInHierarchy) { RemoveActors.Add(entry.Key); continue; }
                // Each glow's mask is rechecked every 0.25 s. An empty mask removes the glow, and
                // a changed mask repaints it.
                if (now >= glow.CheckAt)
                {
                    glow.CheckAt = now + 0.25f;
                    var mask = EffectMask(body);
                    if (mask == 0) { RemoveActors.Add(body); continue; }
                    if (mask != glow.Mask) Paint(glow, mask);
                }
                // The band turns 19 degrees per second, derived from absolute time.
                glow.Band.transform.localRotation = Quaternion.Euler(0, now * 19f, 0);
            }
            foreach (var body in RemoveActors)
            {
                if (ActorGlows.TryGetValue(body, out var glow) && glow.Root != null) UnityEngine.Object.Destroy(glow.Root);
                ActorGlows.Remove(body);
            }
            var characters = Character.GetAllCharacters();
            // At most 32 characters are examined per tick, continuing from _scan and wrapping to
            // 0.
            var toExamine = Math.Min(32, characters.Count);
            var added = 0;
            for (var i = 0; i < toExamine; i++)
            {
                if (_scan >= characters.Count) _scan = 0;
                var body = characters[_scan++];
                // A candidate must be alive, active, not already glowing, and within 130 m of the
                // local player (16900 is 130 squared).
                if (body == null || body.IsDead() || !body.gameObject.activeInHierarchy || ActorGlows.ContainsKey(body) || (body.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude > 16900f) continue;
                var mask = EffectMask(body);
                if (mask == 0) continue;
                // At most two glows are built per tick. A third candidate moves the cursor back
                // one place so that it is examined first next tick: taking index 13 leaves _scan
                // at 14, which returns to 13.
                if (added >= 2) { _scan = Math.Max(0, _scan - 1); break; }
                ActorGlows.Add(body, BuildActor(body, mask)); added++;
            }
        }
        catch (Exception ex) { ClearActors(); _materialRetryAt = now + 10f; Debug.LogWarning("Beyond optional shrine blessing visuals unavailable: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Sets bit n for each kind n from 0 to 9 that has time remaining. Kinds 0 and 3 active give 1
    /// + 8 = 9.
    /// </summary>
    private static int EffectMask(Character body)
    {
        var mask = 0;
        for (var kind = 0; kind < 10; kind++) if (RiftShrineBuffs.TryEffect(body, (RiftShrineKind)kind, out var remaining) && remaining > 0) mask |= 1 << kind;
        return mask;
    }

    /// <summary>
    /// Capsule radius and height are clamped to 0.12–2.6 and 0.35–5.5, and default to 0.42 and 1.7
    /// without a capsule. The root stays inactive until it has been painted.
    /// </summary>
    private static ActorGlow BuildActor(Character body, int mask)
    {
        var root = new GameObject("Beyond owned temporary shrine blessing");
        root.SetActive(false); root.transform.SetParent(body.transform, false);
        var capsule = body.GetComponent<CapsuleCollider>();
        var radius = Mathf.Clamp(capsule == null ? 0.42f : capsule.radius, 0.12f, 2.6f);
        var height = Mathf.Clamp(capsule == null ? 1.7f : capsule.height, 0.35f, 5.5f);
        var center = capsule == null ? Vector3.up * height * 0.5f : capsule.center;
        var motes = RiftShrineArt.Motes(root.transform, _actorMaterial!, RiftShrineKind.Recovery, true, radius, height * 0.8f);
        motes.transform.localPosition = center;
        var burst = motes.main; burst.maxParticles = 18; burst.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.3f);
        // The band sits 35% of the body height below the capsule centre.
        var band = new GameObject("Quiet broken blessing band"); band.transform.SetParent(root.transform, false); band.transform.localPosition = center + Vector3.down * height * 0.35f;
        var line = band.AddComponent<LineRenderer>(); line.sharedMaterial = _actorMaterial; line.useWorldSpace = false; line.loop = false; line.positionCount = 25; line.startWidth = line.endWidth = 0.012f; line.numCornerVertices = 0; line.numCapVertices = 0; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false; line.textureMode = LineTextureMode.Stretch;
        // 25 points sweep 1.62π radians, an open arc of about 292 degrees at 1.05 times the
        // radius. The arc rises to 0.06 at the middle point, i = 12.
        for (var i = 0; i < 25; i++) { var a = i / 24f * Mathf.PI * 1.62f; line.SetPosition(i, new Vector3(Mathf.Cos(a) * radius * 1.05f, Mathf.Sin(i / 24f * Mathf.PI) * 0.06f, Mathf.Sin(a) * radius * 1.05f)); }
        var glow = new ActorGlow { Body = body, Root = root, Particles = motes, Band = line, CheckAt = Time.unscaledTime + 0.25f };
        Paint(glow, mask); root.SetActive(true); motes.Play(false);
        return glow;
    }

    /// <summary>
    /// Particles blend from the colour of the lowest set kind to that of the highest; with mask 9
    /// that is kind 0 to kind 3. The band takes their midpoint. Mask is stored so that TickEffects
    /// repaints only on change.
    /// </summary>
    private static void Paint(ActorGlow glow, int mask)
    {
        var first = Color.black; var last = Color.black; var count = 0;
        for (var kind = 0; kind < 10; kind++) if ((mask & (1 << kind)) != 0) { var color = RiftShrineArt.ColorFor((RiftShrineKind)kind); if (count++ == 0) first = color; last = color; }
        var emission = glow.Particles.main;
        first.a = 0.43f; last.a = 0.43f;
        emission.startColor = new ParticleSystem.MinMaxGradient(first, last);
        var bandColor = Color.Lerp(first, last, 0.5f); bandColor.a = 0.23f;
        glow.Band.startColor = glow.Band.endColor = bandColor; glow.Mask = mask;
    }

    private static void ClearActors()
    {
        foreach (var glow in ActorGlows.Values) if (glow.Root != null) UnityEngine.Object.Destroy(glow.Root);
        // The cursor resets because the remaining glows are gone and scanning starts over.
        ActorGlows.Clear(); RemoveActors.Clear(); _scan = 0;
    }

    /// <summary>
    /// Also releases the shared material and zeroes the world id and timers, so the next
    /// TickEffects call may create the material at once.
    /// </summary>
    internal static void ClearEffects()
    {
        ClearActors();
        RiftShrineArt.DestroyParticleMaterial(_actorMaterial);
        _actorMaterial = null; _effectWorld = 0; _effectAt = 0; _materialRetryAt = 0;
    }

    /// <summary>
    /// Per-offer build state: a copy of the offer data, the built objects, and the next step to
    /// run.
    /// </summary>
    private sealed class Offer { internal RiftShrineOfferState Data = new(); internal GameObject? Root; internal Transform? Crystal; internal Transform? Sigil; internal int Step; internal bool Failed; }
    private sealed class ActorGlow { internal Character Body = null!; internal GameObject Root = null!; internal ParticleSystem Particles = null!; internal LineRenderer Band = null!; internal int Mask; internal float CheckAt; }
}

/// <summary>
/// Placed on an offer root or on a host object. It stores the owner, id and kind and leaves every
/// check to the owner, so hover text appears only while CanInteract holds.
/// </summary>
internal sealed class RiftShrineInteraction : MonoBehaviour, Hoverable, Interactable
{
    private RiftShrinePresentation? _owner;
    private string _id = string.Empty;
    private RiftShrineKind _kind;

    internal void Initialize(RiftShrinePresentation owner, string id, RiftShrineKind kind)
    {
        _owner = owner; _id = id; _kind = kind;
    }

    public string GetHoverName() => RiftShrineArt.DisplayName(_kind);
    /// <summary>
    /// Shield offers add two localized lines that describe the extra shield and its 120 s duration.
    /// </summary>
    public string GetHoverText() => _owner?.CanInteract(_id) == true ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + RiftShrineArt.DisplayName(_kind)) + (_kind == RiftShrineKind.Shield ? "\n" + L.Text("Extra shield: 50% of (maximum health + maximum Rune Shield).") + "\n" + L.Text("Lasts 120 seconds.") : "") : "";
    public float GetHoverOffset() => 0f;
    /// <summary>
    /// Held input is ignored, so each press gives at most one use.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && (_owner?.Interact(_id, user) == true);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
