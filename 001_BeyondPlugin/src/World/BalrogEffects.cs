/*
 * Draws the Balrog's fire on the client as particles and one point light, with no gameplay
 * objects. Prepare clones particle emitters and their materials from the Torch and Surtling
 * prefabs. It retries every five seconds while any emitter is missing. Each LateUpdate first pins
 * the skin mantle and eye flames to animated surface points, then runs 25 Hz steps. Those steps
 * emit breath, ground fire, blade trails, whip and nova bursts, smash strips and warning markers.
 * The agent's clip, attack age and synced data keys drive them. Attack sequence numbers and impact
 * times gate one-shot effects so each fires once per attack.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Beyond.Core;

namespace Beyond.Plugin.World;

/// <summary>
/// Order 100 makes Unity call this component's methods after scripts left at the default order 0.
/// </summary>
[DefaultExecutionOrder(100)]
internal sealed class BalrogEffects : MonoBehaviour
{
    /// <summary>
    /// These caps set each emitter's maxParticles, and AttachedLimit and EyeLimit also size the
    /// readback buffers. SurfaceLimit and EyeLimit are reused as plain numbers further down:
    /// SurfaceLimit sets the smoke spacing in NovaBurst and EyeLimit sets the flame indices in
    /// NovaWarning. Changing either one therefore changes those patterns too.
    /// </summary>
    private const int AttachedLimit = 832, EyeLimit = 32, SurfaceLimit = 96, FireLimit = 768, SmokeLimit = 256,
        BlastLimit = 192, TrailLimit = 128, NovaLimit = 640;
    /// <summary>
    /// Reused for every GetParticles/SetParticles pass. Its length equals the emitter cap, so every
    /// live particle is read back.
    /// </summary>
    private readonly ParticleSystem.Particle[] _liveAttached = new ParticleSystem.Particle[AttachedLimit];
    private readonly ParticleSystem.Particle[] _liveEyes = new ParticleSystem.Particle[EyeLimit];
    /// <summary>
    /// Serves as the mantle's y size-over-lifetime curve and also, in SurfacePosition, to lift each
    /// card's root by half its current stretch.
    /// </summary>
    private readonly AnimationCurve _mantleHeight = ShapeCurve(0.30f, 0.86f, 1.12f, 0.18f);
    private readonly AnimationCurve _mantleWidth = ShapeCurve(0.78f, 1f, 0.70f, 0f);
    private BalrogAgent _agent; private BalrogAnimation _animation;
    private ParticleSystem _attached, _eyes, _fire, _smoke, _blast, _trail, _nova;
    /// <summary>
    /// _retry is measured in unscaled real time; the other timers compare against BalrogAgent.Now.
    /// _next gates the 25 Hz attack step, _nextSurface the mantle emission, _nextGround the breath
    /// ground fire and _warningAt the warning markers.
    /// </summary>
    private Light _light; private double _next, _nextSurface, _nextGround, _warningAt, _retry;
    /// <summary>
    /// Index 0 and 1 hold the two eyes and index 2 onward the skin sites. The arrays stay empty
    /// until Start sizes them for a real graphics device.
    /// </summary>
    private Vector3[] _surface = Array.Empty<Vector3>();
    private Vector3[] _normal = Array.Empty<Vector3>();
    private bool[] _surfaceReady = Array.Empty<bool>();
    private readonly bool[] _eyeReady = new bool[2];
    /// <summary>
    /// Whip warning points, computed once per attack sequence and then redrawn from this cache.
    /// </summary>
    private readonly Vector3[] _whipEdge = new Vector3[80];
    private readonly bool[] _whipEdgeReady = new bool[80];
    /// <summary>
    /// _impact and _sequence remember the last impact time and attack sequence handled. _phase
    /// counts 25 Hz steps and rotates the breath and ground-fire patterns.
    /// </summary>
    private long _impact; private int _sequence, _phase; private bool _warned;
    private int _whipEdgeSequence = int.MinValue;
    /// <summary>
    /// Holds one clear distance per nova cover ray. It is filled 64 entries per step from
    /// _novaCoverCursor and reset whenever the sequence or start value changes.
    /// </summary>
    private readonly float[] _novaCover = new float[160];
    private int _novaCoverCursor, _novaCoverSequence = int.MinValue;
    private long _novaCoverStart;
    private int _surfaceSites, _surfaceCohort;
    /// <summary>
    /// Counter mixed into each surface particle's seed, so flames born at the same site vary in
    /// size and sway.
    /// </summary>
    private uint _surfaceBirth;
    /// <summary>
    /// Blade endpoints from the previous step; BladeTravel draws the trail between these and the
    /// current pose.
    /// </summary>
    private Vector3 _oldBladeBase, _oldBladeTip;
    private double _bladeAt; private bool _bladeActive;
    /// <summary>
    /// Smash footprint captured once at impact time and reused while the ground strips spread.
    /// </summary>
    private BalrogAgent.SmashFootprint _smash; private bool _smashReady;
    /// <summary>
    /// Every cloned material is tracked here so OnDestroy can free it.
    /// </summary>
    private readonly List<Material> _materials = new();

    private void Start()
    {
        // Components are fetched before the headless check, so LateUpdate can still see the agent
        // on a null graphics device and clear its effects.
        _agent = GetComponent<BalrogAgent>(); _animation = GetComponent<BalrogAnimation>();
        // With no graphics device, nothing is allocated and Prepare never runs from here.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        _surfaceSites = Mathf.Min(SurfaceLimit, _animation.SurfaceCount);
        // The two extra entries are the eyes, which come before the skin sites.
        _surface = new Vector3[2 + _surfaceSites]; _normal = new Vector3[_surface.Length]; _surfaceReady = new bool[_surface.Length];
        Prepare();
    }

    /// <summary>
    /// Finds a template particle system inside a prefab. Flames must sit at one fixed child path
    /// and use billboard rendering. Smoke is the first child system, inactive ones included, that
    /// is not mesh-rendered and whose name or material name contains "smoke". Either path returns
    /// null when the shader is missing or unsupported.
    /// </summary>
    private static ParticleSystem Donor(string prefab, bool smoke)
    {
        GameObject item = PrefabManager.Instance.GetPrefab(prefab);
        // Falls back to the ObjectDB item list when the prefab manager does not know the name.
        if (item == null && ObjectDB.instance != null) item = ObjectDB.instance.GetItemPrefab(prefab);
        if (item == null) return null;
        if (!smoke)
        {
            Transform t = item.transform.Find("attach/equiped/fx_Torch_Carried/Local Flames");
            ParticleSystem ps = t == null ? null : t.GetComponent<ParticleSystem>();
            ParticleSystemRenderer pr = ps == null ? null : ps.GetComponent<ParticleSystemRenderer>();
            return pr != null && pr.renderMode == ParticleSystemRenderMode.Billboard &&
                   pr.sharedMaterial != null && pr.sharedMaterial.shader != null && pr.sharedMaterial.shader.isSupported ? ps : null;
        }

        foreach (ParticleSystem ps in item.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
            if (pr != null && pr.renderMode != ParticleSystemRenderMode.Mesh &&
                pr.sharedMaterial != null && pr.sharedMaterial.shader != null && pr.sharedMaterial.shader.isSupported)
            {
                // Matching runs on the lowercased system name and material name together, so
                // either one may carry the keyword.
                string n = (ps.name + " " + pr.sharedMaterial.name).ToLowerInvariant();
                if (smoke ? n.Contains("smoke") : !n.Contains("smoke") && (n.Contains("flame") || n.Contains("fire"))) return ps;
            }
        }
        return null;
    }

    private void Prepare()
    {
        // Sets the next retry five seconds of real time ahead, so LateUpdate calls Prepare at most
        // that often while emitters are missing.
        _retry = Time.unscaledTimeAsDouble + 5f;
        ParticleSystem hearth = Donor("Torch", false), smoke = Donor("Torch", true);
        GameObject surtlingPrefab = PrefabManager.Instance.GetPrefab("Surtling");
        // Both the mantle and the eyes copy the Surtling flame emitter; if it is absent or its
        // shader is unsupported, neither is built.
        Transform mantleSource = surtlingPrefab == null ? null : surtlingPrefab.transform.Find("Visual/flames");
        ParticleSystem eyeFire = mantleSource == null ? null : mantleSource.GetComponent<ParticleSystem>();
        ParticleSystemRenderer eyeRenderer = eyeFire == null ? null : eyeFire.GetComponent<ParticleSystemRenderer>();
        if (eyeRenderer == null || eyeRenderer.sharedMaterial == null ||
            eyeRenderer.sharedMaterial.shader == null || !eyeRenderer.sharedMaterial.shader.isSupported) eyeFire = null;
        // The null check on _attached keeps retries from building the mantle and eyes twice.
        if (eyeFire != null && _attached == null)
        {
            // Created with attached set, so this emitter simulates in local space and follows the
            // Balrog's transform.
            _attached = Create(eyeFire, "Surtling skin mantle and back mane", AttachedLimit, true, false);
            ParticleSystem.MainModule mantlePrimary = _attached.main; mantlePrimary.startRotation = 0f;
            ParticleSystem.SizeOverLifetimeModule mantleSize = _attached.sizeOverLifetime;
            // Separate axes let the cards widen and heighten on different curves; z stays fixed at
            // 1.
            mantleSize.separateAxes = true; mantleSize.x = new ParticleSystem.MinMaxCurve(1f, _mantleWidth);
            mantleSize.y = new ParticleSystem.MinMaxCurve(1f, _mantleHeight);
            mantleSize.z = 1f;
            // Vertical billboards keep the mantle cards upright rather than fully facing the
            // camera.
            _attached.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            _eyes = Create(eyeFire, "compact outward eye fire", EyeLimit, true, false);
            ParticleSystem.SizeOverLifetimeModule eyeSize = _eyes.sizeOverLifetime;
            // Eye flames keep their emitted size for their whole short life.
            eyeSize.enabled = false;
            ParticleSystem.MainModule eyePrimary = _eyes.main;
            eyePrimary.startRotation = 0f;
            BeyondPlugin.Instance?.LoggerForWorld("Balrog mantle uses exact Surtling Visual/flames material/custom gradients/15fps atlas;" +
                "96 weighted skin roots across torso, arms, mane and lower body, with world-upright root placement. Body832 plus eyes32 fixed particle cap.");
        }
        // The four attack emitters and the light exist only once a Torch flame donor is found, so
        // a missing torch means no light either.
        if (hearth != null && _fire == null)
        {
            _fire = Create(hearth, "travelling breath and rising ground fire", FireLimit, false, false);
            _blast = Create(hearth, "whip contact fireball", BlastLimit, false, false);
            _trail = Create(hearth, "active blade travel fire", TrailLimit, false, false);
            _nova = Create(hearth, "warned radial fire nova", NovaLimit, false, false);
            ParticleSystem.SizeOverLifetimeModule novaSize = _nova.sizeOverLifetime;
            // Nova flames hold full size until 18% of their life, fall to 0.9 at 60% and vanish at
            // the end.
            novaSize.size = Curve(1f, 1f, 0.9f, 0f);
            _nova.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            // Blast flames start at 12% of size and swell to full size by 60% of life.
            ParticleSystem.SizeOverLifetimeModule blastSize = _blast.sizeOverLifetime; blastSize.size = Curve(0.12f, 0.55f, 1f, 0.8f);
            GameObject lightObject = new("Beyond Balrog bounded fire light");
            lightObject.transform.SetParent(transform, false);
            _light = lightObject.AddComponent<Light>();
            // These are the resting values; LateUpdate overrides range and intensity during a
            // nova.
            _light.type = LightType.Point; _light.color = new Color(1f, .32f, .04f); _light.range = 8f; _light.intensity = 1.5f;
            _light.shadows = LightShadows.None;
            BeyondPlugin.Instance?.LoggerForWorld("Balrog native fire material: " + hearth.name + " / " + hearth.GetComponent<ParticleSystemRenderer>().sharedMaterial.name +
                "; render-only bounded channels, no donor gameplay objects.");
            BeyondPlugin.Instance?.LoggerForWorld("Balrog attack fire retains native Torch gradients; ambient mantle/eyes use the separate Surtling skin contract. Native visual acceptance pending.");
        }
        // Smoke is optional: every smoke Emit call tolerates a null emitter.
        if (smoke != null && _smoke == null)
            _smoke = Create(smoke, "rising attack smoke", SmokeLimit, false, true);
        // The warning is logged once per component, even though Prepare keeps retrying.
        if (_fire == null && !_warned)
        {
            _warned = true;
            BeyondPlugin.Instance?.WarnForWorld("Balrog native fire material unavailable; fire presentation waits, with no replacement asset or damage source.");
        }
    }

    /// <summary>
    /// Builds a child emitter that only ever shows particles passed to Emit: emission and shape are
    /// off. It copies the donor's colours, custom data, flipbook, material and renderer settings so
    /// the same shader gets the same inputs. Each call clones the donor's materials and records
    /// them in _materials.
    /// </summary>
    private ParticleSystem Create(ParticleSystem donor, string label, int maximum, bool attached, bool smoke)
    {
        GameObject o = new("Beyond Balrog " + label);
        o.transform.SetParent(transform, false);
        // The new system is stopped and cleared before it is configured; Play at the end starts it
        // again.
        ParticleSystem ps = o.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main; main.playOnAwake = false; main.loop = true; main.stopAction = ParticleSystemStopAction.None;
        // Attached emitters simulate in local space. Attack emitters use world space, so fire
        // stays where it was emitted even as the Balrog moves.
        main.maxParticles = maximum; main.simulationSpace = attached ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Shape;
        // These are placeholders; every Emit call overrides position, velocity, 3D size and
        // lifetime.
        main.startLifetime = 0.25f; main.startSpeed = 0f; main.startSize3D = true; main.startSizeX = main.startSizeY = main.startSizeZ = 1f; main.gravityModifier = 0f;
        main.startColor = donor.main.startColor; main.startRotation = donor.main.startRotation;
        ParticleSystem.EmissionModule emission = ps.emission; emission.enabled = false;
        ParticleSystem.ShapeModule shape = ps.shape; shape.enabled = false;
        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime; size.enabled = true;
        // Default size curves: the mantle shrinks away at the end, smoke grows and holds, and
        // attack fire swells to 1.6 before dropping to 0.4.
        size.size = attached ? Curve(.35f, 1f, .85f, 0f) : smoke ? Curve(.45f, .75f, 1f, 1f) : Curve(.55f, 1f, 1.6f, .4f);
        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime; color.enabled = donor.colorOverLifetime.enabled; color.color = donor.colorOverLifetime.color;
        ParticleSystem.CustomDataModule data = ps.customData, donorData = donor.customData; data.enabled = donorData.enabled;
        // Custom1 and Custom2 are copied mode by mode, including every vector component curve,
        // because the copied material may read them.
        foreach (ParticleSystemCustomData stream in new[]{ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2})
        {
            ParticleSystemCustomDataMode mode = donorData.GetMode(stream); data.SetMode(stream, mode);
            if (mode == ParticleSystemCustomDataMode.Color) data.SetColor(stream, donorData.GetColor(stream));
            else if (mode == ParticleSystemCustomDataMode.Vector)
            { int count = donorData.GetVectorComponentCount(stream); data.SetVectorComponentCount(stream, count);
                for (int i = 0; i < count; i++) data.SetVector(stream, i, donorData.GetVector(stream, i)); }
        }
        ParticleSystem.TextureSheetAnimationModule donorFlipbook = donor.textureSheetAnimation, flipbook = ps.textureSheetAnimation;
        if (donorFlipbook.enabled)
        {
            flipbook.enabled = true; flipbook.mode = donorFlipbook.mode; flipbook.animation = donorFlipbook.animation;
            flipbook.numTilesX = donorFlipbook.numTilesX; flipbook.numTilesY = donorFlipbook.numTilesY;
            flipbook.frameOverTime = donorFlipbook.frameOverTime; flipbook.startFrame = donorFlipbook.startFrame;
            flipbook.cycleCount = donorFlipbook.cycleCount; flipbook.timeMode = donorFlipbook.timeMode;
            flipbook.fps = donorFlipbook.fps; flipbook.speedRange = donorFlipbook.speedRange;
            flipbook.uvChannelMask = donorFlipbook.uvChannelMask;
            flipbook.rowMode = donorFlipbook.rowMode; flipbook.rowIndex = donorFlipbook.rowIndex;
            // Sprite-mode flipbooks carry their frames as a sprite list, so the sprites are copied
            // one by one.
            if (donorFlipbook.mode == ParticleSystemAnimationMode.Sprites)
                for (int sprite = 0; sprite < donorFlipbook.spriteCount; sprite++)
                    flipbook.AddSprite(donorFlipbook.GetSprite(sprite));
        }
        ParticleSystemRenderer pr = o.GetComponent<ParticleSystemRenderer>();
        ParticleSystemRenderer dr = donor.GetComponent<ParticleSystemRenderer>();
        Material[] source = dr.sharedMaterials; Material[] copy = new Material[source.Length];
        // Cloning keeps per-emitter changes off the donor's shared materials; the clones are
        // destroyed in OnDestroy.
        for (int i = 0; i < source.Length; i++) { copy[i] = new Material(source[i]) { name = "Beyond Balrog native " + donor.name + " " + source[i].name }; _materials.Add(copy[i]); }
        pr.sharedMaterials = copy;
        MaterialPropertyBlock properties = new(); dr.GetPropertyBlock(properties); pr.SetPropertyBlock(properties);
        // The active vertex streams must match what the copied shader expects, so they are copied
        // as-is.
        List<ParticleSystemVertexStream> streams = new(); dr.GetActiveVertexStreams(streams); pr.SetActiveVertexStreams(streams);
        pr.renderMode = dr.renderMode;
        pr.alignment = dr.alignment; pr.flip = dr.flip; pr.allowRoll = dr.allowRoll;
        pr.lengthScale = dr.lengthScale; pr.velocityScale = dr.velocityScale; pr.cameraVelocityScale = 0f; pr.pivot = Vector3.zero; pr.sortMode = dr.sortMode; pr.normalDirection = dr.normalDirection;
        pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
        // Limits each particle to 60% of the viewport, which caps how large close flames appear on
        // screen.
        pr.maxParticleSize = 0.6f;
        if (attached)
            BeyondPlugin.Instance?.LoggerForWorld("Balrog " + donor.name + " particle contract copied: shader=" + pr.sharedMaterial.shader.name +
                "; streams=" + string.Join(",", streams) + "; custom=" + data.enabled + "/" + data.GetMode(ParticleSystemCustomData.Custom1) + "/" + data.GetMode(ParticleSystemCustomData.Custom2) +
                "; native colour=" + main.startColor.mode + "/" + color.enabled + "; flipbook=" + flipbook.numTilesX + "x" + flipbook.numTilesY + "/" + flipbook.timeMode + "/" + flipbook.fps + "fps; bounded tall cards, size3D=" + main.startSize3D);
        // Play(false) starts only this system, not any children.
        ps.Play(false); return ps;
    }
    /// <summary>
    /// Builds a curve with keys at 0, 18%, 60% and 100% of lifetime. For example, Curve(.55f, 1f,
    /// 1.6f, .4f) starts at 0.55, reaches 1 early, peaks at 1.6 and ends at 0.4.
    /// </summary>
    private static ParticleSystem.MinMaxCurve Curve(float a, float b, float c, float d) => new(1f,
        new AnimationCurve(new Keyframe(0f, a), new Keyframe(.18f, b), new Keyframe(.6f, c), new Keyframe(1f, d)));
    private static AnimationCurve ShapeCurve(float a, float b, float c, float d) =>
        new(new Keyframe(0f, a), new Keyframe(.18f, b), new Keyframe(.6f, c), new Keyframe(1f, d));

    /// <summary>
    /// Emits count particles with exact placement, since applyShapeToPosition is off. Width scales
    /// only x: size 1.1 with width .65 gives cards 0.715 wide and 1.1 tall. The seed carries the
    /// surface slot for mantle and eye particles and is 0 elsewhere. Calls with a null emitter or a
    /// lifetime at or under 1 ms do nothing.
    /// </summary>
    private static void Emit(ParticleSystem ps, Vector3 p, Vector3 velocity, float size, float life, int count = 1, uint slot = 0u, float width = 1f)
    {
        if (ps == null || life <= 0.001f) return;
        ParticleSystem.EmitParams parameters = new(){ position = p, velocity = velocity,
            startSize3D = new Vector3(size * width, size, size), startLifetime = life, randomSeed = slot, applyShapeToPosition = false };
        ps.Emit(parameters, count);
    }

    /// <summary>
    /// Runs every visible frame. It refreshes the eye and skin site positions, then moves every
    /// live mantle and eye particle to its site's current trajectory. A particle whose site is
    /// unknown or not ready dies at once. New flames are emitted every 0.04 s: both eyes every
    /// step, and skin sites in three rotating cohorts.
    /// </summary>
    private void SurfaceFire()
    {
        for (int slot = 0; slot < 2; slot++)
            _surfaceReady[slot] = _eyeReady[slot] = _animation.TryWorldEyeSurface(slot, out _surface[slot], out _normal[slot]);
        for (int slot = 0; slot < _surfaceSites; slot++)
            _surfaceReady[slot + 2] = _animation.TryWorldSurface(slot, out _surface[slot + 2], out _normal[slot + 2]);
        if (_attached == null) return;
        // The surface caches above must be refreshed before this readback, since each particle's
        // position is rebuilt from them.
        int count = _attached.GetParticles(_liveAttached);
        for (int i = 0; i < count; i++)
        {
            uint seed = _liveAttached[i].randomSeed;
            // The low byte of the seed stores the slot plus one. A byte of 5 means slot 4, the
            // third skin site; a zero byte gives -1 and the particle is killed.
            int slot = (int)(seed & 255u) - 1;
            // Setting remaining lifetime to zero removes the particle when SetParticles writes the
            // buffer back.
            if (slot < 0 || slot >= _surface.Length || !_surfaceReady[slot]) { _liveAttached[i].remainingLifetime = 0f; continue; }
            float age = _liveAttached[i].startLifetime - _liveAttached[i].remainingLifetime;
            // Positions are computed in world space and converted to local space because the
            // mantle emitter simulates locally.
            _liveAttached[i].position = transform.InverseTransformPoint(SurfacePosition(slot, age, seed));
        }
        _attached.SetParticles(_liveAttached, count);
        if (_eyes != null)
        {
            int eyeCount = _eyes.GetParticles(_liveEyes); Camera camera = Camera.main;
            for (int i = 0; i < eyeCount; i++)
            {
                int eye = (int)(_liveEyes[i].randomSeed & 255u) - 1;
                if (eye < 0 || eye > 1 || !_eyeReady[eye]) { _liveEyes[i].remainingLifetime = 0f; continue; }
                float age = _liveEyes[i].startLifetime - _liveEyes[i].remainingLifetime;
                _liveEyes[i].position = transform.InverseTransformPoint(SurfacePosition(eye, age, _liveEyes[i].randomSeed));
                Vector3 up = EyeOutward(eye);
                // Rolls each eye card so its up axis points along the eye's outward direction as
                // seen on screen. An outward vector equal to the camera's right gives atan2(-1,
                // 0), which is -90 degrees.
                if (camera != null) _liveEyes[i].rotation = Mathf.Atan2(-Vector3.Dot(up, camera.transform.right),
                    Vector3.Dot(up, camera.transform.up)) * Mathf.Rad2Deg;
            }
            _eyes.SetParticles(_liveEyes, eyeCount);
        }
        if (BalrogAgent.Now < _nextSurface) return;
        _nextSurface = BalrogAgent.Now + 0.04;
        for (int slot = 0; slot < 2; slot++) if (_eyeReady[slot]) EmitSurface(slot);
        // Each step emits at every third skin site starting at the current cohort, so every site
        // gets a new flame every 0.12 s. With 96 sites that is 32 emissions per step.
        for (int slot = _surfaceCohort; slot < _surfaceSites; slot += 3) if (_surfaceReady[slot + 2]) EmitSurface(slot + 2);
        _surfaceCohort = (_surfaceCohort + 1) % 3;
    }

    private void EmitSurface(int slot)
    {
        // The multiply spreads the counter across the upper 24 bits, the mask clears the low byte,
        // and slot plus one fills it. The largest slot, 97, still fits in a byte, and its byte is
        // never zero.
        uint seed = (++_surfaceBirth * 747796405u & 4294967040u) | (uint)(slot + 1);
        // Skin sites whose SurfaceZone returns 3 get taller, longer-lived and wider flames.
        bool eye = slot < 2, fullFlame = !eye && _animation.SurfaceZone(slot - 2) == 3;
        float variation = SurfaceVariation(seed);
        // For example, a full-flame site with variation 0.9 gets a 2.52 m card, 0.62 as wide,
        // living 1 s. An eye gets 0.216 m living 0.2 s.
        Emit(eye ? _eyes : _attached, transform.InverseTransformPoint(SurfacePosition(slot, 0f, seed)), Vector3.zero,
            (eye ? 0.24f : fullFlame ? 2.8f : 1.7f) * variation, eye ? 0.2f : fullFlame ? 1f : 0.65f, 1, seed, eye ? 0.42f : fullFlame ? 0.62f : 0.6f);
    }

    /// <summary>
    /// Maps seed bits 8 to 23 onto 0.82 to 1.0; all zeros give 0.82 and all ones give 1.0.
    /// </summary>
    private static float SurfaceVariation(uint seed) => 0.82f + 0.18f * ((seed >> 8) & 65535u) / 65535f;
    private Vector3 EyeOutward(int slot)
    {
        // Points from the midpoint of the two eyes toward this eye. When both eyes share one
        // position, it falls back to the transform's left or right.
        Vector3 center = (_surface[0] + _surface[1]) * 0.5f, outward = _surface[slot] - center;
        return outward.sqrMagnitude > 0.00001f ? outward.normalized : transform.right * (slot == 0 ? -1f : 1f);
    }
    /// <summary>
    /// Gives a flame's world position at a given age. Progress is age divided by the life that
    /// flame kind was emitted with, clamped to 0 to 1. Seed bits 8 to 23 set both the size
    /// variation and the sway phase, so one particle keeps the same path every frame.
    /// </summary>
    private Vector3 SurfacePosition(int slot, float age, uint seed)
    {
        bool eye = slot < 2, fullFlame = !eye && _animation.SurfaceZone(slot - 2) == 3; Vector3 normal = _normal[slot];
        // A horizontal tangent to the surface. It falls back to the transform's right when the
        // normal is almost vertical.
        Vector3 across = Vector3.Cross(Vector3.up, normal);
        if (across.sqrMagnitude < 0.01f) across = transform.right; else across.Normalize();
        float phase = ((seed >> 8) & 65535u) * (6.2831855f / 65536f);
        float diameter = eye ? 0.2f : fullFlame ? 1f : 0.65f;
        float progress = Mathf.Clamp01(age / diameter);
        // Eye flames sit 11 cm times variation outward from the eye, plus a rise of only 2 cm
        // times progress squared.
        if (eye) return _surface[slot] + normal * 0.008f + EyeOutward(slot) * (0.11f * SurfaceVariation(seed))
            + Vector3.up * (0.02f * progress * progress);
        // For a normal site with variation 1 at progress 0.18, the height curve gives 0.86, so the
        // stretch is 1.462 and the card's centre rises 0.731 m plus 0.18 m per second of age.
        float stretch = (fullFlame ? 2.8f : 1.7f) * SurfaceVariation(seed) * _mantleHeight.Evaluate(progress);
        Vector3 rise = Vector3.up * (stretch * 0.5f + age * (fullFlame ? 0.45f : 0.18f));
        rise += normal * ((fullFlame ? 0.35f : 0.2f) * progress);
        // The sideways sway runs at 7 rad/s and grows with progress, so new flames start still at
        // their root.
        rise += across * (Mathf.Sin(phase + age * 7f) * (fullFlame ? 0.07f : 0.025f) * progress);
        return _surface[slot] + normal * 0.025f + rise;
    }

    private void LateUpdate()
    {
        // A dead or invalid agent, or a headless client, shows nothing; only the nova is cleared
        // here.
        if (_agent == null || !_agent.Valid || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { _nova?.Clear(false); return; }
        // Without the main fire emitter nothing is drawn, and Prepare is retried when the
        // five-second timer allows.
        if (_fire == null) { if (Time.unscaledTimeAsDouble >= _retry) Prepare(); return; }
        // A missing smoke or mantle emitter also triggers a retry, but drawing still continues.
        if (_smoke == null || _attached == null) { if (Time.unscaledTimeAsDouble >= _retry) Prepare(); }

        // The field is deliberately local (90 m), not area-of-the-server.
        bool fireVisible = !_agent.Dead && Player.m_localPlayer != null && (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude < 8100f;
        bool burstVisible = _agent.CurrentAttack && _agent.Clip == "FireNova";
        if (!burstVisible) _nova?.Clear(false);
        if (_light != null) { _light.enabled = fireVisible;
            // During a nova the light rises 3.5 m above the origin; otherwise it follows the mouth
            // anchor.
            _light.transform.position = burstVisible ? _agent.Origin + Vector3.up * 3.5f : Point("Mouth");
            float blast = burstVisible ? Mathf.Clamp01(_agent.AttackAge / 2f) : 0f;
            _light.range = burstVisible ? 26 : 8;
            // During a nova, intensity climbs from 1.5 to 4 over the first 2 s, then fades to 0
            // over the next 0.8 s. At 1 s it is 2.75, at 2.4 s it is 2.
            _light.intensity = burstVisible ? Mathf.Lerp(1.5f, 4f, blast) * (_agent.AttackAge <= 2f ? 1f : Mathf.Clamp01(1f - (_agent.AttackAge - 2f) / 0.8f)) : 1.5f; }
        // World-space fire and smoke already emitted are left to burn out. Resetting _bladeActive
        // stops a later trail from bridging from stale blade positions.
        if (!fireVisible) { _attached?.Clear(false); _eyes?.Clear(false); _nova?.Clear(false); _bladeActive = false; return; }
        SurfaceFire();
        // Surface flames follow the body every frame; everything after this point runs at most
        // every 0.04 s.
        if (BalrogAgent.Now < _next) return; _next = BalrogAgent.Now + 0.04; _phase++;

        string clip = _agent.Clip; float age = _agent.AttackAge;
        BladeTravel(clip, age);
        // Cover distances are built only during the first 2 s of the nova, before the burst needs
        // them.
        if (burstVisible && age < 2.0f)
            PrepareNovaCover();
        if (clip.Length > 0 && BalrogAgent.Now >= _warningAt) { _warningAt = BalrogAgent.Now + .12; Warning(clip, age); }
        if (clip == "FireBreath" && age >= 1.55f && age <= 4.35f) Breath();
        // A new attack sequence forgets the last impact and smash footprint, so the next impact is
        // handled fresh.
        int sequence = _agent.Data.GetInt("mellarel.beyond.balrog.sequence"); if (sequence != _sequence) { _sequence = sequence; _impact = 0; _smashReady = false; }
        long impactAt = _agent.Data.GetLong("mellarel.beyond.balrog.impactAt"); float impactAge = (float)(BalrogAgent.Now - BalrogAgent.Seconds(impactAt));
        float smashAge = BalrogCombatRules.AttackTime(clip, impactAge);
        // Each distinct impact time is handled once. The smash footprint is captured even when the
        // impact is too old to draw a burst.
        if (impactAt > 0 && impactAt != _impact)
        {
            _impact = impactAt;
            if (clip == "SwordSmash") _smashReady = _agent.TrySmashFootprint(out _smash);
            // Impacts that Fresh rejects as too old draw no burst.
            if (BalrogCombatRules.Fresh(impactAge))
            {
                if (clip == "FireNova")
                    { if (burstVisible) NovaBurst(); }
                else Burst(_agent.Data.GetVec3("mellarel.beyond.balrog.impact", _agent.Origin), clip == "WhipLash");
            }
        }
        // While the breath has reached the ground and a field position exists, ground fire is
        // drawn every 0.08 s until 5.6 s of attack age.
        if (clip == "FireBreath" && age >= _agent.FieldContactAge && age <= 5.6f &&
            _agent.Data.GetLong("mellarel.beyond.balrog.fieldAt", 0L) > 0L && BalrogAgent.Now >= _nextGround)
        {
            _nextGround = BalrogAgent.Now + .08; GroundFire(_agent.Data.GetVec3("mellarel.beyond.balrog.field", _agent.Aim));
        }
        // Smash strips burn for 1.3 s of attack time after the impact. They use the close legs
        // first and then the forward leg.
        if (clip == "SwordSmash" && _smashReady && impactAt > 0L && smashAge >= 0f && smashAge < 1.3f)
        {
            if (_smash.Close)
            {
                SmashGround(_smash.Start, _smash.Start, _smash.Target, smashAge);
                if (_smash.Blade) SmashGround(_smash.Start, _smash.Target, _smash.Contact, smashAge);
            }
            if (_smash.Forward) SmashGround(_smash.Close ? _smash.Start : _smash.Contact, _smash.Contact, _smash.End, smashAge);
        }
    }

    /// <summary>
    /// Draws fire along the blade's swept area during the sweep's and smash's active windows.
    /// </summary>
    private void BladeTravel(string clip, float age)
    {
        bool active = clip == "SwordSweep" && age >= 1.4f && age <= 2.1f ||
                      clip == "SwordSmash" && age >= 1.45f && age <= 1.78f;
        Vector3 b = Point("SwordBase"), t = Point("SwordTip"); double now = BalrogAgent.Now;
        // A trail is drawn only when the previous step was also active and less than 0.15 s old;
        // otherwise one long bridge would appear.
        if (active && _bladeActive && now - _bladeAt > 0d && now - _bladeAt < .15)
            for (int i = 0; i < 8; i++)
            {
                // Eight points along the blade are joined from the old pose to the new pose.
                float fraction = (i + .5f) / 8f; Vector3 from = Vector3.Lerp(_oldBladeBase, _oldBladeTip, fraction), to = Vector3.Lerp(b, t, fraction);
                // Points that moved more than 12 m (144 is 12 squared), or whose path is blocked
                // by solid geometry, are skipped.
                if ((to - from).sqrMagnitude > 144f || Physics.Linecast(from, to, BalrogAgent.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                for (int j = 0; j < 2; j++)
                    Emit(_trail, Vector3.Lerp(from, to, (j + .5f) / 2f), Vector3.up * .4f, .75f, .18f, 1, 0u, .5f);
                if (i % 2 == 0) Emit(_smoke, to, Vector3.up * .6f, .42f, .3f, 1, 0u);
            }
        // The current pose is stored every step, active or not, so the next active step starts
        // from fresh endpoints.
        _oldBladeBase = b; _oldBladeTip = t; _bladeAt = now; _bladeActive = active;
    }

    /// <summary>
    /// Spreads fire along one smash leg. The burning front runs the leg's horizontal length over
    /// 0.55 s. For a 10 m leg at 0.275 s, samples beyond 5 m are skipped.
    /// </summary>
    private void SmashGround(Vector3 source, Vector3 start, Vector3 end, float age)
    {
        end = BalrogAgent.SmashLegEnd(start, end);
        Vector3 lateral = end - start; lateral.y = 0f; float length = lateral.magnitude; if (length < .1f) return;
        Vector3 direction = lateral.normalized, across = Vector3.Cross(Vector3.up, direction);
        float head = Mathf.Clamp01(age / .55f) * length;
        for (int count = BalrogCombatRules.SmashSamples(length), i = 0; i < count; i++)
        {
            // Samples are inset from both ends by 0.2 m, or by 20% of the length for legs under 1
            // m.
            float edge = Mathf.Min(.2f, length * .2f); float distance = Mathf.Lerp(edge, length - edge, (i + .5f) / count);
            if (distance > head) continue;
            // Samples cycle through three lanes: left, centre and right, about 1.035 m apart.
            Vector3 p = Vector3.Lerp(start, end, distance / length) + across * ((i % 3 - 1) * 3.762f * .275f);
            // Only samples that SmashPointSupported accepts get fire, so flames follow the ground
            // it reports.
            if (!BalrogAgent.SmashPointSupported(source, start, p, out Vector3 ground)) continue;
            Emit(_fire, ground + Vector3.up * .12f, Vector3.up * (3.2f + (i % 3) * .3f), .75f, .65f, 1, 0u, .5f);
            if (i % 3 == 0) Emit(_smoke, ground + Vector3.up * .2f, Vector3.up * 1.8f, .85f, .9f, 1, 0u);
        }
    }

    private void Breath()
    {
        // Aims at the synced field position when one exists, otherwise at the agent's aim. A wall
        // in between shortens the breath to the hit point.
        Vector3 mouth = Point("Mouth"), target = _agent.Data.GetLong("mellarel.beyond.balrog.fieldAt", 0L) > 0L ?
            _agent.Data.GetVec3("mellarel.beyond.balrog.field", _agent.Aim) : _agent.Aim;
        if (Physics.Linecast(mouth, target, out RaycastHit stop, BalrogAgent.SolidMask, QueryTriggerInteraction.Ignore)) target = stop.point;
        Vector3 aim = target - mouth; float reach = aim.magnitude; if (reach < .1f) return; aim /= reach;
        // If the aim is vertical, the cross product normalizes to zero and the check below
        // replaces it.
        Vector3 right = Vector3.Cross(aim, Vector3.up).normalized;
        if (right.sqrMagnitude < .01f) right = transform.right;
        Vector3 up = Vector3.Cross(right, aim).normalized;
        // Twelve golden-angle points fill a disc that widens from the mouth to the target.
        for (int i = 0; i < 12; i++)
        {
            // The pattern turns 0.43 rad per 25 Hz step. The radius reaches 1 at i = 11, and point
            // 0 stays on the axis.
            float angle = i * 2.399963f + _phase * .43f, radius = i == 0 ? 0f : Mathf.Sqrt(i / 11f);
            // Each stream starts on a 0.15 m disc at the mouth and ends on a 1.12 m disc around
            // the target.
            Vector3 lateral = (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius, from = mouth + lateral * .14999998f, to = target + lateral * 1.12f;
            if (Physics.Linecast(mouth, from, BalrogAgent.SolidMask, QueryTriggerInteraction.Ignore)) continue;
            if (Physics.Linecast(from, to, out RaycastHit hit, BalrogAgent.SolidMask, QueryTriggerInteraction.Ignore)) to = hit.point;
            Vector3 d = to - from; float length = d.magnitude; if (length < .1f) continue; d /= length;
            // At 28.8 m/s, life equals the travel time, so flames die at the end point. A 14.4 m
            // path gives 0.5 s, capped by the clip's real-time limit.
            Emit(_fire, from, d * 28.800001f, 1.1f, Mathf.Min(BalrogCombatRules.RealTime("FireBreath", 1.2f),
                length / 28.800001f), 1, 0u, .65f);
            if (i % 4 == 0)
                Emit(_smoke, from, d * 16f, .9f, Mathf.Min(1.5f, length / 16f), 1, 0u);
        }
    }

    /// <summary>
    /// Accepts a ground point only within 1.2 m of the centre's height and with a clear line
    /// between them, 0.3 m above the ground.
    /// </summary>
    private static bool Supported(Vector3 center, Vector3 candidate, out Vector3 floor)
    {
        if (!BalrogAgent.TryGround(candidate, out floor) || Mathf.Abs(floor.y - center.y) > 1.2f) return false;
        return !Physics.Linecast(center + Vector3.up * .3f, floor + Vector3.up * .3f, BalrogAgent.SolidMask, QueryTriggerInteraction.Ignore);
    }

    private void GroundFire(Vector3 center)
    {
        // 24 golden-angle points spread evenly over an 8.9 m disc, rotated each step.
        for (int i = 0; i < 24; i++)
        {
            // Starting indices shift by 24 every step, so each step lands on new angles. The
            // square root spreads the radii over equal areas out to 8.9 m.
            float angle = (_phase * 24 + i) * 2.399963f, radius = Mathf.Sqrt((i + .5f) / 24f) * 8.9f;
            if (!Supported(center, center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius), out Vector3 ground)) continue;
            Emit(_fire, ground + Vector3.up * .12f, Vector3.up * (2.4f + (i % 3) * .35f), 1.35f, .8f, 1, 0u, .65f);
            if (i % 4 == 0)
                Emit(_smoke, ground + Vector3.up * .35f, Vector3.up * 2.2f, 2.1f, 1.25f, 1, 0u);
        }
    }

    /// <summary>
    /// Draws an impact burst. Non-whip impacts get a ring of 12 rising flames at 30 degree steps.
    /// Whip impacts place up to 176 offsets from BalrogCombatRules on the ground and add three
    /// large flames at the centre.
    /// </summary>
    private void Burst(Vector3 p, bool whip)
    {
        if (!whip) { for (int i = 0; i < 12; i++) { float a = i * Mathf.PI / 6f;
            Emit(_fire, p + Vector3.up * .15f, new Vector3(Mathf.Cos(a) * .1f, 2.5f, Mathf.Sin(a) * .1f), .9f, .5f, 1, 0u, .6f); } return; }
        for (int i = 0; i < 176; i++)
        {
            if (!BalrogCombatRules.TryWhipFlameOffset(i, out System.Numerics.Vector3 lateral) ||
                !WhipFloor(p, new Vector3(lateral.X, lateral.Y, lateral.Z), out Vector3 ground)) continue;
            Vector3 top = ground + Vector3.up * .15f, velocity = Vector3.up * (1.4f + (i % 3) * .25f);
            // A roof within 1.2 m slows the rising flames. A roof at 0.7 m scales velocity by 0.5.
            if (Physics.Raycast(top, Vector3.up, out RaycastHit roof, 1.2f, BalrogAgent.SolidMask, QueryTriggerInteraction.Ignore))
                velocity *= Mathf.Clamp01((roof.distance - .1f) / 1.2f);
            Emit(_blast, top, velocity, 1.8f, .5f, 1, 0u, .8f);
            // Only offsets from index 80 onward add smoke, every eighth one.
            if (i >= 80 && i % 8 == 0) Emit(_smoke, top, Vector3.up * 1.6f, 2.3f, .9f, 1, 0u);
        }
        Emit(_blast, p + Vector3.up * .3f, Vector3.up * 2.5f, 3.2f, .6f, 3, 0u, .8f);
    }

    /// <summary>
    /// Draws ground markers before each attack lands, every 0.12 s. Apart from the nova, nothing
    /// shows in the first 0.3 s of a clip.
    /// </summary>
    private void Warning(string clip, float age)
    {
        if (clip == "FireNova")
        {
            if (_agent.CurrentAttack && age >= .15f && age < 2f)
                NovaWarning();
            return;
        }
        if (age < .3f) return;
        if (clip == "WhipLash" && age < 2.4916668f)
        {
            // The whip's centre is its right fork anchor posed at 2.4916668 s of the clip, snapped
            // to ground.
            if (!BalrogAgent.TryGround(_agent.Anchor(clip, 2.4916668f, "WhipForkR"), out Vector3 center)) return;
            int sequence = _agent.Data.GetInt("mellarel.beyond.balrog.sequence");
            // The first 80 of the offsets Burst uses are snapped once per sequence and cached.
            if (_whipEdgeSequence != sequence)
            {
                _whipEdgeSequence = sequence;
                for (int i = 0; i < _whipEdge.Length; i++)
                {
                    BalrogCombatRules.TryWhipFlameOffset(i, out System.Numerics.Vector3 lateral);
                    _whipEdgeReady[i] = WhipFloor(center, new Vector3(lateral.X, lateral.Y, lateral.Z), out _whipEdge[i]);
                }
            }
            for (int i = 0; i < _whipEdge.Length; i++) if (_whipEdgeReady[i]) Marker(_whipEdge[i]);
        }
        else if (clip == "FireBreath" && age < _agent.FieldContactAge)
        {
            // Before the breath reaches the ground, a 10 m ring of markers outlines the aimed
            // area.
            if (BalrogAgent.TryGround(_agent.Aim, out Vector3 center))
                Ring(center, 10f);
        }
        else if (clip == "SwordSmash" && age < 1.78f)
        {
            if (_agent.TrySmashFootprint(out BalrogAgent.SmashFootprint f))
            {
                if (f.Close) { SmashWarning(f.Start, f.Start, f.Target); if (f.Blade) SmashWarning(f.Start, f.Target, f.Contact); }
                if (f.Forward) SmashWarning(f.Close ? f.Start : f.Contact, f.Contact, f.End);
            }
        }
        else if (clip == "SwordSweep" && age < 1.4f)
            for (int i = 0; i < 10; i++) { float swing = Mathf.Lerp(1.4f, 2.1f, i / 9f);
                if (BalrogAgent.TryGround(_agent.Anchor(clip, swing, "SwordTip"), out Vector3 marker)) Marker(marker); }
    }

    /// <summary>
    /// Fills the nova cover table in chunks of 64, so all 160 rays are ready after three steps,
    /// about 0.12 s. A new sequence or start value clears the table and restarts from zero.
    /// </summary>
    private void PrepareNovaCover()
    {
        int sequence = _agent.Data.GetInt("mellarel.beyond.balrog.sequence");
        long start = _agent.Data.GetLong("mellarel.beyond.balrog.start");
        if (_novaCoverSequence != sequence || _novaCoverStart != start)
        {
            _novaCoverSequence = sequence;
            _novaCoverStart = start;
            _novaCoverCursor = 0;
            Array.Clear(_novaCover, 0, _novaCover.Length);
        }
        int end = Mathf.Min(_novaCoverCursor + 64, _novaCover.Length);
        for (; _novaCoverCursor < end; _novaCoverCursor++)
            UpdateNovaCover(_novaCoverCursor);
    }

    /// <summary>
    /// Rays that TryCoverRay rejects keep their old value, which after a reset is zero, and
    /// NovaFlame then skips them.
    /// </summary>
    private void UpdateNovaCover(int index)
    {
        if (BalrogNovaRules.TryCoverRay(index, out System.Numerics.Vector3 ray))
            _novaCover[index] = _agent.NovaCoverDistance(new(ray.X, ray.Y, ray.Z));
    }

    /// <summary>
    /// Three flame offsets share each cover ray. The horizontal offset shrinks to the ray's clear
    /// distance: a cover of 5.7 m gives scale 0.5. Height is not scaled.
    /// </summary>
    private bool NovaFlame(int index, out Vector3 point)
    {
        point = default;
        if (!BalrogNovaRules.TryFlameOffset(index, out System.Numerics.Vector3 offset)) return false;
        float distance = Mathf.Min(11.4f, _novaCover[index / 3]);
        if (distance <= .01f) return false;
        float scale = distance / 11.4f;
        point = _agent.Origin + new Vector3(offset.X * scale, offset.Y, offset.Z * scale);
        return true;
    }

    private void NovaWarning()
    {
        // Warnings wait until every cover ray has been computed.
        if (_novaCoverCursor < _novaCover.Length) return;
        // Uses the third flame of each ray to outline the outer edge.
        for (int outer = 0; outer < 160; outer++) if (NovaFlame(outer * 3 + 2, out Vector3 fire))
            Emit(_nova, fire, Vector3.zero, 1.6f, .18f, 1, 0u, .75f);
        for (int group = 0; group < 8; group++)
        {
            // Picks eight scattered flames. Group 6, for example, gives index 1*32+24 = 56, and
            // flame 168.
            int index = group % 5 * EyeLimit + group * 4;
            if (NovaFlame(index * 3, out Vector3 fire))
                Emit(_nova, fire, Vector3.up * .7f, 1f, .22f, 1, 0u, .6f);
        }
    }

    private void NovaBurst()
    {
        _nova?.Clear(false);
        // Recomputes all 160 rays at once so the burst uses cover at the moment of impact.
        for (int i = 0; i < _novaCover.Length; i++) UpdateNovaCover(i);
        // 480 covers three flames for each of the 160 rays. Smoke is added where i is a multiple
        // of 96: five puffs.
        for (int i = 0; i < 480; i++)
        {
            if (!NovaFlame(i, out Vector3 fire)) continue;
            Vector3 d = fire - _agent.Origin; d.y = 0f; d.Normalize();
            Emit(_nova, fire, d * .35f + Vector3.up * .25f, 1.6f, .55f, 1, 0u, .75f);
            if (i % SurfaceLimit == 0) Emit(_smoke, fire, Vector3.up * 1.5f, 2f, .75f, 1, 0u);
        }
    }

    /// <summary>
    /// Outlines one smash leg with markers 1.881 m either side of the line, plus an 8-mark circle
    /// at each end.
    /// </summary>
    private void SmashWarning(Vector3 source, Vector3 start, Vector3 end)
    {
        end = BalrogAgent.SmashLegEnd(start, end);
        // For a leg with no horizontal length, the across direction defaults to world x.
        Vector3 lateral = end - start; lateral.y = 0f; Vector3 across = lateral.sqrMagnitude < .000001f ? Vector3.right : Vector3.Cross(Vector3.up, lateral.normalized);
        // Markers run 1.881 m left and right of the strip's centreline.
        float inner = 1.881f;
        for (int i = 0, count = BalrogCombatRules.SmashSamples(lateral.magnitude); i < count; i++)
        {
            Vector3 point = Vector3.Lerp(start, end, (float)i / (count - 1));
            if (BalrogAgent.SmashPointSupported(source, start, point + across * inner, out Vector3 left)) Marker(left);
            if (BalrogAgent.SmashPointSupported(source, start, point - across * inner, out Vector3 right)) Marker(right);
        }
        // Close 8-mark circles around both terminal supports.
        for (int i = 0; i < 8; i++)
        {
            Vector3 offset = new(Mathf.Cos(i * Mathf.PI / 4f) * inner, 0f, Mathf.Sin(i * Mathf.PI / 4f) * inner);
            if (BalrogAgent.SmashPointSupported(source, start, start + offset, out Vector3 front)) Marker(front);
            if (BalrogAgent.SmashPointSupported(source, start, end + offset, out Vector3 rear)) Marker(rear);
        }
    }
    private static bool WhipFloor(Vector3 center, Vector3 offset, out Vector3 floor)
    {
        floor = center;
        if (!BalrogCombatRules.TryWhipGroundPoint(new(center.x, center.y, center.z),
            new(offset.x, offset.y, offset.z), WhipGround, out System.Numerics.Vector3 snapped)) return false;
        floor = new(snapped.X, snapped.Y, snapped.Z);
        return !Physics.Linecast(center + Vector3.up * .2f, floor + Vector3.up * .2f,
            BalrogAgent.SolidMask, QueryTriggerInteraction.Ignore);
    }

    // Falls back to a walkable raycast hit within 8 m above or below the sample.
    private static System.Nullable<System.Numerics.Vector3> WhipGround(System.Numerics.Vector3 point)
    {
        Vector3 sample = new(point.X, point.Y, point.Z);
        if (BalrogAgent.TryGround(sample, out Vector3 supported))
            return new(supported.x, supported.y, supported.z);
        const float range = 8f;
        // Casts 16.2 m down from 8.1 m above the sample. Hits with a normal y under 0.6, slopes
        // steeper than about 53 degrees, are rejected.
        if (!Physics.Raycast(sample + Vector3.up * (range + .1f), Vector3.down, out RaycastHit hit, range * 2f + .2f,
            BalrogAgent.SolidMask, QueryTriggerInteraction.Ignore) || hit.normal.y < .6f) return null;
        // The hit point is lifted 2.5 cm.
        Vector3 adapted = hit.point + Vector3.up * .025f;
        return new(adapted.x, adapted.y, adapted.z);
    }
    /// <summary>
    /// Twenty-four markers at 15 degree steps, kept only where the ground is supported.
    /// </summary>
    private void Ring(Vector3 point, float radius) { for (int i = 0; i < 24; i++) { float a = i * Mathf.PI * 2f / 24f;
        if (Supported(point, point + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius), out Vector3 ground)) Marker(ground); } }
    /// <summary>
    /// Markers are small, short-lived fire particles with no velocity.
    /// </summary>
    private void Marker(Vector3 point) => Emit(_fire, point + Vector3.up * .06f, Vector3.zero, .16f, .18f, 1, 0u);
    private Vector3 Point(string anchor) => _animation.WorldAnchor(anchor);

    /// <summary>
    /// Stops and clears every emitter and turns the light off.
    /// </summary>
    private void OnDisable() { foreach (var ps in new[] { _attached, _eyes, _fire, _smoke, _blast, _trail, _nova })
        if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); if (_light != null) _light.enabled = false; }
    /// <summary>
    /// Frees the cloned materials; the child emitters go with this object's hierarchy.
    /// </summary>
    private void OnDestroy() { foreach (Material m in _materials) if (m != null) Destroy(m); _materials.Clear(); }
}
