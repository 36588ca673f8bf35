/*
 * Draws the client-side look and sound of a void creature's attacks from state kept in the
 * creature's ZDO. Start builds a fixed pool of renderers once: three warning lines, three shards
 * with energy cores and trails, three contact rings with their own speakers, one slash line with a
 * ribbon mesh, and spark, splinter, ember and smoke particle systems. Update runs at about 30
 * ticks a second. Each tick it hides the whole pool, then re-enables only what the current attack,
 * its elapsed time and the brood seed call for. Bursts claim one of three slots and keep fading
 * over later ticks in DrawBursts.
 */
using System;
using Beyond.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World;

/// <summary>
/// Per-creature presenter. Each field below is either a pooled renderer created in Start or a cue
/// remembered between ticks, so one-shot effects fire only once per ZDO change.
/// </summary>
internal sealed class VoidCreatureEffects : MonoBehaviour
{
    /// <summary>
    /// Circle resolution for warning lines and contact rings. Each circle holds Segments + 1 points
    /// so the last point closes back onto the first.
    /// </summary>
    private const int Segments = 48;

    private ZNetView _view;
    private Character _body;
    private VoidCreatureAgent _agent;
    private AudioSource _audio;
    private VoidImpactBloom _blooms;
    /// <summary>
    /// Warning lines for indices 0 to 2. Wake draws into 1 and 2, and Ring draws into any index for
    /// the Summon edges.
    /// </summary>
    private readonly LineRenderer[] _lines = new LineRenderer[3];
    /// <summary>
    /// One point buffer of Segments + 1 per index. Buffer i is written both by Wake or Ring for
    /// _lines[i] and by DrawBursts for _burstRings[i].
    /// </summary>
    private readonly Vector3[][] _points = [new Vector3[49], new Vector3[49], new Vector3[49]];
    /// <summary>
    /// Shard slot i is a mesh, an energy core child and a trail, all on the same object. ShowShard
    /// turns them on for one tick.
    /// </summary>
    private readonly Transform[] _shards = new Transform[3];
    private readonly MeshRenderer[] _shardRenderers = new MeshRenderer[3];
    private readonly MeshRenderer[] _shardCores = new MeshRenderer[3];
    private readonly TrailRenderer[] _trails = new TrailRenderer[3];
    /// <summary>
    /// One contact ring per burst slot, each with its own AudioSource. The ring object is moved to
    /// the burst point, so that slot's sound is placed there rather than at the body.
    /// </summary>
    private readonly LineRenderer[] _burstRings = new LineRenderer[3];
    private readonly AudioSource[] _burstAudio = new AudioSource[3];
    /// <summary>
    /// Start times of the three burst slots. The value -100 puts every slot far past its 0.45 s
    /// life, so DrawBursts keeps the rings hidden until the first Burst.
    /// </summary>
    private readonly double[] _burstStart = [-100.0, -100.0, -100.0];
    private readonly Vector3[] _burstNormal = new Vector3[3];
    private readonly Vector3[] _burstPoint = new Vector3[3];
    private readonly float[] _burstScale = new float[3];
    private LineRenderer _slash;
    /// <summary>
    /// 33 points shared by Slash and EnergyRing. The crescent mesh uses four vertices per point,
    /// which gives the 132 below.
    /// </summary>
    private readonly Vector3[] _slashPoints = new Vector3[33];
    private readonly Vector3[] _ribbonVertices = new Vector3[132];
    private readonly Color[] _ribbonColors = new Color[132];
    private Mesh _crescent;
    private MeshRenderer _crescentRenderer;
    private ParticleSystem _sparks;
    private ParticleSystem _splinters;
    /// <summary>
    /// Last value seen of the attack sequence key. Starting at -1 means a first read of 0 still
    /// counts as a change.
    /// </summary>
    private int _sequence = -1;
    /// <summary>
    /// Bit i is set once the Bolts contact for shard i has been handled in this sequence.
    /// </summary>
    private int _contacts;
    /// <summary>
    /// _impact and _landing make the strike and landing bursts fire once per sequence, and _death
    /// latches the death cue.
    /// </summary>
    private bool _impact;
    private bool _landing;
    private bool _death;
    /// <summary>
    /// Time.time of the next allowed Update tick.
    /// </summary>
    private float _next;
    private double _lastFoot;
    private ParticleSystem _embers;
    private ParticleSystem _smoke;
    /// <summary>
    /// Stagger start stamp already presented, so each stagger cues at most one burst.
    /// </summary>
    private long _staggerCue;
    private double _nextSurfaceParticles;
    private int _particleSample;
    private VoidBrood _brood;
    private Transform _seed;
    private MeshRenderer _seedRenderer;
    private MeshRenderer _seedCore;
    private TrailRenderer _seedTrail;
    /// <summary>
    /// Last brood cast count seen. Starting at -1 means a first read of 0 also clears the seed
    /// trail.
    /// </summary>
    private int _seedCast = -1;
    private TrailRenderer _bladeWake;
    private VoidAttackFootprint _footprint;
    private long _seedImpact;
    private double _nextSeedParticles;

    /// <summary>
    /// Builds the whole pool, hidden. On a headless server the component disables itself instead,
    /// so Update never runs there. The code reads ZNetView, Character and VoidCreatureAgent from
    /// the same object, and uses _agent.Kind here. VoidBrood is optional; when it is present, a
    /// blade wake and the seed are added.
    /// </summary>
    private void Start()
    {
        if (ServerPresentation.Headless) { enabled = false; return; }
        _view = GetComponent<ZNetView>(); _body = GetComponent<Character>(); _agent = GetComponent<VoidCreatureAgent>();
        _blooms = new VoidImpactBloom(transform, 3);
        _footprint = new VoidAttackFootprint(transform);
        _brood = GetComponent<VoidBrood>();
        if (_brood != null)
        {
            var rig = GetComponent<VoidRevisionAnimation>();
            var blade = rig.Bone("blade");
            // The blade wake is parented to the blade bone so it follows the swing. It is offset
            // from the bone's rest position and starts with emitting off.
            if (blade != null)
            {
                var wake = new GameObject("BeyondActualBladeWake"); wake.transform.SetParent(blade, false);
                wake.transform.localPosition = rig.Rest("blade") + new Vector3(0.03f, 1.15f, 0.76f);
                _bladeWake = wake.AddComponent<TrailRenderer>(); _bladeWake.sharedMaterial = VoidAttackAssets.Slash;
                _bladeWake.time = 0.16f; _bladeWake.startWidth = .32f; _bladeWake.endWidth = 0; _bladeWake.minVertexDistance = .06f;
                _bladeWake.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _bladeWake.receiveShadows = false; _bladeWake.emitting = false;
            }
            // The seed is parented to the creature, but PresentBrood sets its world position and
            // rotation every tick it is shown.
            var seed = new GameObject("BeyondBroodSeed"); _seed = seed.transform; _seed.SetParent(transform, false);
            seed.AddComponent<MeshFilter>().sharedMesh = VoidAttackAssets.Seed;
            _seedRenderer = seed.AddComponent<MeshRenderer>(); _seedRenderer.sharedMaterial = VoidAttackAssets.Stone;
            _seedRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _seedRenderer.enabled = false;
            _seedCore = Core(seed.transform, VoidAttackAssets.SeedCore);
            _seedTrail = seed.AddComponent<TrailRenderer>(); _seedTrail.sharedMaterial = VoidAttackAssets.Slash;
            _seedTrail.time = .45f; _seedTrail.startWidth = .75f; _seedTrail.endWidth = 0; _seedTrail.minVertexDistance = .08f; _seedTrail.emitting = false;
            _seedTrail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _seedTrail.receiveShadows = false;
        }
        // Body speaker: fully 3D, with a linear fade from 3 m to 45 m and no doppler.
        _audio = gameObject.AddComponent<AudioSource>();
        _audio.playOnAwake = false; _audio.spatialBlend = 1f; _audio.rolloffMode = AudioRolloffMode.Linear;
        _audio.minDistance = 3f; _audio.maxDistance = 45f; _audio.volume = 0.7f; _audio.dopplerLevel = 0f; _audio.priority = 170;
        // Builds one of each pooled piece per index 0 to 2. Every piece starts disabled or not
        // emitting.
        for (var i = 0; i < 3; i++)
        {
            var line = new GameObject("BeyondVoidWarning" + i); line.transform.SetParent(transform, false);
            _lines[i] = line.AddComponent<LineRenderer>(); _lines[i].sharedMaterial = VoidModels.Warning; _lines[i].useWorldSpace = true;
            _lines[i].widthMultiplier = 0.08f; _lines[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _lines[i].receiveShadows = false;
            _lines[i].positionCount = Segments + 1; _lines[i].enabled = false;
            _lines[i].numCornerVertices = 0; _lines[i].numCapVertices = 0;
            var shard = new GameObject("BeyondSpiritShard" + i); _shards[i] = shard.transform; shard.transform.SetParent(transform, false);
            // This starting scale is replaced by ShowShard whenever the shard is shown.
            shard.transform.localScale = new Vector3(0.18f, 0.6f, 0.18f);
            shard.AddComponent<MeshFilter>().sharedMesh = VoidAttackAssets.Bolt;
            var shardRenderer = shard.AddComponent<MeshRenderer>(); shardRenderer.sharedMaterial = VoidAttackAssets.Stone;
            shardRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _shardRenderers[i] = shardRenderer;
            shardRenderer.enabled = false;
            _shardCores[i] = Core(shard.transform, VoidAttackAssets.BoltCore);
            _trails[i] = shard.AddComponent<TrailRenderer>(); _trails[i].sharedMaterial = VoidAttackAssets.Slash;
            _trails[i].time = 0.3f; _trails[i].startWidth = 0.25f; _trails[i].endWidth = 0f; _trails[i].minVertexDistance = 0.08f; _trails[i].emitting = false;
            _trails[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _trails[i].receiveShadows = false;
            var ring = new GameObject("BeyondVoidContact" + i); ring.transform.SetParent(transform, false);
            _burstRings[i] = ring.AddComponent<LineRenderer>(); _burstRings[i].sharedMaterial = VoidModels.Warning; _burstRings[i].useWorldSpace = true;
            _burstRings[i].positionCount = Segments + 1; _burstRings[i].enabled = false;
            _burstRings[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _burstRings[i].receiveShadows = false;
            _burstAudio[i] = ring.AddComponent<AudioSource>();
            _burstAudio[i].playOnAwake = false; _burstAudio[i].spatialBlend = 1f; _burstAudio[i].minDistance = 2f;
            _burstAudio[i].maxDistance = 35f; _burstAudio[i].rolloffMode = AudioRolloffMode.Linear; _burstAudio[i].dopplerLevel = 0f; _burstAudio[i].volume = 0.7f;
        }
        // One slash line is shared by Slash and EnergyRing. The crescent mesh is its child, so
        // both use the same transform.
        var slash = new GameObject("BeyondVoidSlash"); slash.transform.SetParent(transform, false);
        _slash = slash.AddComponent<LineRenderer>(); _slash.sharedMaterial = VoidModels.Warning; _slash.useWorldSpace = true;
        _slash.positionCount = _slashPoints.Length; _slash.enabled = false;
        _slash.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _slash.receiveShadows = false;
        // The crescent is built once with fixed topology, UVs and normals. After that, Ribbon only
        // rewrites vertices and colours.
        _crescent = new Mesh { name = "Beyond reusable void crescent" };
        _crescent.MarkDynamic();
        // 32 segments times 2 strips times 6 indices gives 384 triangle indices. 33 points times 4
        // vertices gives 132 vertices.
        var triangles = new int[(_slashPoints.Length - 1) * 2 * 6];
        var mapping = new Vector2[_slashPoints.Length * 4];
        var normals = new Vector3[_slashPoints.Length * 4];
        for (var i = 0; i < _slashPoints.Length; i++)
        {
            for (var side = 0; side < 2; side++)
            {
                // Point i owns vertices i*4 to i*4+3: side 0 is the vertical strip's pair and side
                // 1 the horizontal strip's pair. The same pair at the next point is 4 higher.
                // Example: for i=1, side 1 uses vertices 6 and 7 and joins them to 10 and 11.
                var vertex = i * 4 + side * 2;
                // U runs from 0 to 1 along the 33 points. V is 0 on one edge of a strip and 1 on
                // the other.
                mapping[vertex] = new Vector2(i / 32f, 0f); mapping[vertex + 1] = new Vector2(i / 32f, 1f);
                normals[vertex] = normals[vertex + 1] = side == 0 ? Vector3.back : Vector3.up;
                // The last point has no next point, so it adds no triangles, though it still gets
                // its UVs and normals.
                if (i == 32) continue;
                // Each point writes 12 indices, two triangles per strip. For i=1, side 1 they
                // start at index 18.
                var t = i * 12 + side * 6;
                triangles[t] = vertex; triangles[t + 1] = vertex + 1; triangles[t + 2] = vertex + 4;
                triangles[t + 3] = vertex + 4; triangles[t + 4] = vertex + 1; triangles[t + 5] = vertex + 5;
            }
        }
        // Vertices are assigned before triangles because Unity rejects triangle indices past the
        // current vertex count. The zeroed 132-vertex array covers every index.
        _crescent.vertices = _ribbonVertices; _crescent.triangles = triangles; _crescent.uv = mapping; _crescent.normals = normals;
        var crescentGo = new GameObject("BeyondVoidCrescentSurface"); crescentGo.transform.SetParent(slash.transform, false);
        crescentGo.AddComponent<MeshFilter>().sharedMesh = _crescent;
        _crescentRenderer = crescentGo.AddComponent<MeshRenderer>(); _crescentRenderer.sharedMaterial = VoidAttackAssets.Slash;
        _crescentRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _crescentRenderer.receiveShadows = false;
        _crescentRenderer.enabled = false;
        // Sparks have emission and shape turned off, so particles appear only through explicit
        // Emit calls that carry their own position and velocity. Size shrinks linearly to zero
        // over each particle's life.
        var fx = new GameObject("BeyondVoidContactSparks"); fx.transform.SetParent(transform, false); fx.SetActive(false);
        _sparks = fx.AddComponent<ParticleSystem>();
        var main = _sparks.main; main.playOnAwake = false; main.loop = false; main.duration = 1f; main.startLifetime = 0.5f;
        main.startSize = 0.12f; main.maxParticles = 96; main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = _sparks.emission; emission.enabled = false;
        var shape = _sparks.shape; shape.enabled = false;
        var plasmaGrowth = _sparks.sizeOverLifetime;
        plasmaGrowth.enabled = true; plasmaGrowth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
        var fxRenderer = fx.GetComponent<ParticleSystemRenderer>();
        fxRenderer.sharedMaterial = VoidModels.Glow;
        fxRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        fxRenderer.receiveShadows = false;
        fx.SetActive(true);
        // Splinters are up to 24 pieces drawn with the bolt mesh and the stone material, falling
        // under 0.8 gravity and shrinking to nothing.
        var debris = new GameObject("BeyondTexturedObsidianSplinters");
        debris.transform.SetParent(transform, false); debris.SetActive(false);
        _splinters = debris.AddComponent<ParticleSystem>();
        var debrisMain = _splinters.main; debrisMain.playOnAwake = false; debrisMain.loop = false;
        debrisMain.startLifetime = 0.6f; debrisMain.maxParticles = 24; debrisMain.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.13f);
        debrisMain.gravityModifier = 0.8f; debrisMain.startRotation3D = true; debrisMain.simulationSpace = ParticleSystemSimulationSpace.World;
        var debrisEmission = _splinters.emission; debrisEmission.enabled = false;
        var debrisShape = _splinters.shape; debrisShape.enabled = false;
        var debrisGrowth = _splinters.sizeOverLifetime;
        debrisGrowth.enabled = true; debrisGrowth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
        var debrisRenderer = debris.GetComponent<ParticleSystemRenderer>(); debrisRenderer.renderMode = ParticleSystemRenderMode.Mesh;
        debrisRenderer.mesh = VoidAttackAssets.Bolt;
        debrisRenderer.sharedMaterial = VoidAttackAssets.Stone;
        debrisRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        debrisRenderer.receiveShadows = false;
        debris.SetActive(true);
        // Embers sit higher on the Ordered kind (2.8 m against 1.1 m). A puff of 16 is emitted
        // once when setup finishes.
        var embers = new GameObject("BeyondVoidEmbers"); embers.transform.SetParent(transform, false);
        embers.transform.localPosition = Vector3.up * (_agent.Kind == VoidKind.Ordered ? 2.8f : 1.1f); embers.SetActive(false);
        _embers = embers.AddComponent<ParticleSystem>();
        var eMain = _embers.main;
        eMain.playOnAwake = false; eMain.loop = false; eMain.duration = 1f; eMain.startLifetime = 0.7f; eMain.startSpeed = 0.8f;
        eMain.startSize = 0.045f; eMain.startColor = new Color(0.68f, 0.3f, 1f, 0.9f); eMain.maxParticles = 48;
        eMain.simulationSpace = ParticleSystemSimulationSpace.World;
        var eEmission = _embers.emission; eEmission.enabled = false;
        var eShape = _embers.shape; eShape.shapeType = ParticleSystemShapeType.Sphere; eShape.radius = .65f;
        var eRenderer = embers.GetComponent<ParticleSystemRenderer>();
        eRenderer.sharedMaterial = VoidModels.Warning;
        eRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        embers.SetActive(true); _embers.Emit(16);
        // Smoke is the only looping system. Update gates its emission by distance and death, while
        // Burst, PresentBrood and SurfaceParticles push single puffs into it with Emit.
        var smoke = new GameObject("BeyondDarkSmoke"); smoke.transform.SetParent(transform, false);
        smoke.transform.localPosition = Vector3.up * (_agent.Kind == VoidKind.Ordered ? 2.4f : 1f); smoke.SetActive(false);
        _smoke = smoke.AddComponent<ParticleSystem>();
        var sMain = _smoke.main;
        sMain.playOnAwake = false; sMain.loop = true; sMain.duration = 2f; sMain.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.3f);
        sMain.startSpeed = 0.24f;
        sMain.startSize = new ParticleSystem.MinMaxCurve(_agent.Kind == VoidKind.Ordered ? 1f : .75f, _agent.Kind == VoidKind.Ordered ? 1.8f : 1.4f);
        sMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f); sMain.maxParticles = _agent.Kind == VoidKind.Ordered ? 40 : 32;
        sMain.startColor = Color.white; sMain.simulationSpace = ParticleSystemSimulationSpace.World;
        // The Ordered kind gets a larger, denser cloud: 12 particles a second from a 1.2 m sphere,
        // against 9 from 0.55 m.
        var sEmission = _smoke.emission; sEmission.rateOverTime = _agent.Kind == VoidKind.Ordered ? 12 : 9;
        var sShape = _smoke.shape; sShape.shapeType = ParticleSystemShapeType.Sphere; sShape.radius = _agent.Kind == VoidKind.Ordered ? 1.2f : .55f;
        var velocity = _smoke.velocityOverLifetime;
        velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = 0.06f; velocity.y = 0.4f; velocity.z = -0.04f;
        var colour = _smoke.colorOverLifetime;
        colour.enabled = true;
        // Alpha rises to 0.9 by 15% of life, eases to 0.7 at 60% and reaches zero at the end, so
        // puffs neither pop in nor cut off.
        var gradient = new Gradient();
        gradient.SetKeys(
            [new GradientColorKey(new Color(0.18f, 0.11f, 0.26f), 0f), new GradientColorKey(new Color(0.07f, 0.045f, 0.11f), 1f)],
            [new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.15f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f)]);
        colour.color = gradient;
        var growth = _smoke.sizeOverLifetime; growth.enabled = true;
        growth.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.05f)));
        var sRenderer = smoke.GetComponent<ParticleSystemRenderer>();
        sRenderer.sharedMaterial = VoidModels.Smoke;
        sRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        sRenderer.receiveShadows = false;
        sRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        sRenderer.alignment = ParticleSystemRenderSpace.View;
        smoke.SetActive(true); _smoke.Play(); _smoke.Emit(6);
        // Opening cue on the body speaker. The same cue id plays again at full volume on death.
        VoidSound.Play(_audio, 2, _agent.Kind, 0.45f);
    }

    /// <summary>
    /// Runs at most once every 0.033 s of Time.time. Each tick first hides every pooled piece, then
    /// the attack branches re-enable what this moment needs, so any piece not touched this tick
    /// disappears. ZDO time stamps are divided by 1e7 to compare them with VoidCreatureAgent.Now.
    /// </summary>
    private void Update()
    {
        if (_view == null || !_view.IsValid() || Time.time < _next) return;
        _next = Time.time + 0.033f;
        var zdo = _view.GetZDO(); var now = VoidCreatureAgent.Now;
        for (var i = 0; i < 3; i++) { _lines[i].enabled = false; _shardRenderers[i].enabled = false; _shardCores[i].enabled = false; _trails[i].emitting = false; _burstRings[i].enabled = false; }
        _blooms.Hide(); _footprint.Hide();
        _slash.enabled = false; _crescentRenderer.enabled = false;
        if (_seedRenderer != null) _seedRenderer.enabled = false;
        if (_seedCore != null) _seedCore.enabled = false;
        if (_seedTrail != null) _seedTrail.emitting = false;
        if (_bladeWake != null) _bladeWake.emitting = false;
        // Visuals are drawn only within 65 m of the local player; the check compares squared
        // distance against 4225. Farther creatures stay hidden and their smoke stops.
        var near = Player.m_localPlayer != null && (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude < 65 * 65;
        var smokeEmission = _smoke.emission; smokeEmission.enabled = near && !_death;
        if (!near) return;
        var seq = zdo.GetInt("mellarel.beyond.void.seq");
        // A new seq value starts a new attack presentation. The one-shot flags are cleared, and
        // the shard trails drop their old history so they don't streak from the previous
        // positions.
        if (seq != _sequence)
        {
            _sequence = seq; _impact = false; _landing = false; _contacts = 0;
            for (var i = 0; i < 3; i++) _trails[i].Clear();
            var first = (VoidAttack)zdo.GetInt("mellarel.beyond.void.attack");
            var first_age = now - zdo.GetLong("mellarel.beyond.void.start") / 1e7;
            // The windup cue plays only if the attack is still in its windup when first seen. A
            // client that notices it later gets no stale cue.
            if (first != VoidAttack.None && first_age >= 0 && first_age < VoidCreatureRules.Windup(first)) { _embers.Emit(5); VoidSound.PlayAttack(_audio, first, _agent.Kind, false); }
        }
        // Contacts and the brood run before the stagger, death and attack checks, so bolt hits and
        // seed impacts still show while the creature staggers.
        PresentContacts(zdo, now);
        PresentBrood(zdo, now);
        var staggerStart = zdo.GetLong("mellarel.beyond.void.staggerStart"); var age = now - staggerStart / 1e7;
        // The stagger burst fires once per stamp, only within 0.25 s of the stamp and only while
        // the body is still staggering; older stamps are just recorded. It uses slot 2 and the
        // stored stagger direction, falling back to behind the creature.
        if (staggerStart > 0 && staggerStart != _staggerCue && age >= 0)
        {
            _staggerCue = staggerStart;
            if (age < 0.25 && _body.IsStaggering()) {
                Burst(2, _body.GetCenterPoint(), zdo.GetVec3("mellarel.beyond.void.staggerDirection", -transform.forward), now, .65f, false);
                VoidSound.Play(_audio, 1, _agent.Kind, 0.35f);
            }
        }
        // Bursts keep fading every tick, even when the code below returns early.
        DrawBursts(now);
        // Once the death stamp is set, the death cue fires once and every later tick stops here,
        // so attack visuals stay hidden.
        if (zdo.GetLong("mellarel.beyond.void.death") > 0)
        {
            if (!_death) { _death = true; _embers.Emit(24); VoidSound.Play(_audio, 2, _agent.Kind, 1f); }
            return;
        }
        // Staggering hides attack visuals, except for a Bolts attack past its windup, whose shards
        // are already in flight.
        if (_body.IsStaggering() && !(zdo.GetInt("mellarel.beyond.void.attack") == (int)VoidAttack.Bolts && now - zdo.GetLong("mellarel.beyond.void.start") / 1e7 >= VoidCreatureRules.Windup(VoidAttack.Bolts))) return;
        var attack = (VoidAttack)zdo.GetInt("mellarel.beyond.void.attack");
        var elapsed = now - zdo.GetLong("mellarel.beyond.void.start") / 1e7;
        var w = VoidCreatureRules.Windup(attack); var f = VoidCreatureRules.Active(attack);
        // The blade wake trails only during the active window of Lunge and Sweep. For example,
        // with a windup of 0.6 and an active time of 0.3, it emits from 0.6 s to 0.9 s.
        if (_bladeWake != null && attack is VoidAttack.Lunge or VoidAttack.Sweep && elapsed >= w && elapsed <= w + f) _bladeWake.emitting = true;
        // Outside the windup-plus-active window the creature is idle. Footsteps play when speed
        // exceeds about 1.41 units a second (sqrMagnitude 2), at most every 0.35 s for Sentinels
        // and every 0.7 s for other kinds.
        if (attack == VoidAttack.None || elapsed < 0 || elapsed > w + f)
        {
            var velocity = _body.GetVelocity();
            if (velocity.sqrMagnitude > 2f && now - _lastFoot > (_agent.Kind == VoidKind.Sentinel ? 0.35 : 0.7)) { _lastFoot = now; VoidSound.Play(_audio, 3, _agent.Kind, 0.25f); }
            return;
        }
        var origin = zdo.GetVec3("mellarel.beyond.void.origin", transform.position);
        var direction = zdo.GetVec3("mellarel.beyond.void.direction", transform.forward);
        // Strike time is the windup plus the attack's strike delay. The burst and sound fire on
        // the first tick past that time, but only if the tick falls within 0.2 s of it; a later
        // tick just marks the strike done.
        var impactTime = w + VoidCreatureRules.StrikeDelay(attack);
        if (elapsed >= impactTime && !_impact)
        {
            _impact = true;
            if (elapsed < impactTime + 0.2f) {
                _embers.Emit(12); VoidSound.PlayAttack(_audio, attack, _agent.Kind, true);
                if (attack == VoidAttack.Area) Burst(0, Ground(origin + direction * 1.8f), Vector3.up, now, 1.5f, false);
                else if (attack == VoidAttack.Homing) Burst(0, Ground(zdo.GetVec3("mellarel.beyond.void.aim", origin)), Vector3.up, now, 2f, true);
                else if (attack == VoidAttack.Ring) Burst(0, Ground(origin), Vector3.up, now, 1.8f, false);
                else if (attack == VoidAttack.Summon) {
                    var summoned = zdo.GetInt("mellarel.beyond.void.summoned");
                    // Summon marks are spread 8 m around the origin, each 137.5° past the last and
                    // starting from the summoned count. With summoned=2 they land at 275°, 52.5°
                    // and 190°.
                    for (var i = 0; i < 3; i++) Burst(i, Ground(origin + Quaternion.Euler(0f, (summoned + i) * 137.5f, 0f) * Vector3.forward * 8f), Vector3.up, now, .9f, false);
                }
            }
        }
        // Warning lines brighten from 0.45 to 1 during windup; at half the windup the value is
        // 0.45 + 0.55*0.5 = 0.725. The divisor is floored at 0.1 so a zero windup cannot divide by
        // zero.
        var intensity = elapsed < w ? .45f + .55f * (float)(elapsed / Math.Max(.1f, w)) : 1f;
        _footprint.Draw(zdo, attack, elapsed);
        // Intensity scales only red and green, so dim lines lean blue. Line width doubles from
        // 0.12 to 0.24 once the windup ends.
        for (var i = 0; i < 3; i++) { _lines[i].endColor = _lines[i].startColor = new Color(.85f * intensity, .4f * intensity, 1f); _lines[i].widthMultiplier = elapsed < w ? .12f : .24f; }
        if (attack == VoidAttack.Ring)
        {
            // After windup the ring grows from 3 m to 17 m over the active window. Halfway through
            // that window it is 10 m across the radius.
            var radius = elapsed < w ? 3f : Mathf.Lerp(3f, 17f, Mathf.Clamp01((float)(elapsed - w) / f));
            if (elapsed >= w) EnergyRing(origin, radius, 1.1f, .95f);
            // During windup, three shards orbit 3.1 m above the origin, 120° apart and 0.8 m out,
            // bobbing with the cosine of twice their angle. After windup only the ring is drawn,
            // and the method returns.
            if (elapsed < w)
                for (var i = 0; i < 3; i++)
                {
                    var angle = (float)now * 2.5f + i * Mathf.PI * 2f / 3f;
                    ShowShard(i, origin + Vector3.up * 3.1f + new Vector3(Mathf.Sin(angle), Mathf.Cos(angle * 2) * 0.2f, Mathf.Cos(angle)) * .8f,
                        Quaternion.Euler(0, angle * Mathf.Rad2Deg, 30), false, 1f, .25f);
            }
            else return;
        }
        else if (attack == VoidAttack.Homing) {
            // Homing centres on the stored aim point. After windup a 3 m ring marks it, and the
            // orbiting shards move out from 1.3 m to 2 m and up from 0.3 m to 1.3 m.
            var aim = zdo.GetVec3("mellarel.beyond.void.aim", origin);
            if (elapsed >= w) EnergyRing(aim, 3f, 1.1f, 2f);
            for (var i = 0; i < 3; i++) { var angle = (float)now * 3f + i * Mathf.PI * 2 / 3; var p = Ground(aim) + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (elapsed < w ? 1.3f : 2f) + Vector3.up * (elapsed < w ? .3f : 1.3f);
                ShowShard(i, p, Quaternion.Euler(0, angle * Mathf.Rad2Deg, 20), true, elapsed < w ? 1f : 2.5f, 0.25f); }
        }
        else if (attack is VoidAttack.Area or VoidAttack.Cross or VoidAttack.Wakes)
        {
            var count = attack == VoidAttack.Area ? 3 : 1;
            for (var i = 0; i < count; i++)
            {
                // Area shards travel from the origin toward end i at 20 units a second, kept at
                // origin height and then grounded plus 0.7 m. Each vanishes once it would pass its
                // end; a 10 m end is reached 0.5 s after windup.
                var target = zdo.GetVec3("mellarel.beyond.void.end" + i, origin); target.y = origin.y;
                if (attack == VoidAttack.Area && elapsed >= w && (elapsed - w) * 20 < Vector3.Distance(origin, target))
                    ShowShard(i, Ground(Vector3.MoveTowards(origin, target, (float)(elapsed - w) * 20)) + Vector3.up * .7f, Quaternion.Euler(0, 0, 20), true, 2.8f, 1.8f);
            }
            // Cross and Wakes draw two wake lines either side of the path from the origin to the
            // creature's current position, plus a rising slash. A landing burst fires once, 0.07 s
            // before the active window ends: silent for Cross, with sound for Wakes.
            if (attack == VoidAttack.Cross && elapsed >= w)
            {
                Wake(1, origin, transform.position, direction, -1); Wake(2, origin, transform.position, direction, 1);
                Slash(transform.position, direction, Mathf.Clamp01((float)(elapsed - w) / f), false, true);
                if (!_landing && elapsed >= w + f - .07f) { _landing = true; Burst(0, Ground(transform.position), Vector3.up, now, 1.6f, false); }
            }
            else if (attack == VoidAttack.Wakes && elapsed >= w)
            {
                Wake(1, origin, transform.position, direction, -1); Wake(2, origin, transform.position, direction, 1);
                Slash(transform.position, direction, Mathf.Clamp01((float)(elapsed - w) / f), false, true);
                if (!_landing && elapsed >= w + f - .07f) { _landing = true; Burst(0, Ground(transform.position), Vector3.up, now, 1.6f, true); }
            }
        }
        else if (attack == VoidAttack.Bolts)
        {
            // Bolts fire from the stored shot origin, which defaults to 1.85 m above the origin.
            var muzzle = zdo.GetVec3("mellarel.beyond.void.shotOrigin", origin + Vector3.up * 1.85f);
            for (var i = 0; i < 3; i++)
            {
                // Shard i flies from the muzzle toward end i at 12 units a second while its
                // shardDone bit is clear, spinning about its flight axis. Setting the bit hides
                // the shard.
                var end = zdo.GetVec3("mellarel.beyond.void.end" + i, muzzle); var vector = end - muzzle; var dir = vector.normalized; var bit = 1 << i;
                var activated = (zdo.GetInt("mellarel.beyond.void.shardDone") & bit) != 0;
                if (!activated && elapsed >= w && (elapsed - w) * 12 < Vector3.Distance(muzzle, end))
                    ShowShard(i, Vector3.MoveTowards(muzzle, end, (float)(elapsed - w) * 12), Quaternion.LookRotation(dir) * Quaternion.Euler(90, 0, (float)now * 100), true, 1.7f, .25f);
                else if (!activated && elapsed < w)
                {
                    // During windup the three shards hover at the right-hand socket, spread
                    // sideways at -0.12, 0 and +0.12 m. Without a hand bone they wait at the
                    // muzzle.
                    var rig = GetComponent<VoidRevisionAnimation>(); var hand = rig.Bone("handR");
                    var socket = hand == null ? muzzle : hand.TransformPoint(rig.Rest("handR") + new Vector3(0f, -.1f, .16f));
                    ShowShard(i, socket + transform.right * ((i - 1) * .12f), Quaternion.Euler((float)now * 50, i * 90, 0), false, .45f, .25f);
                }
            }
            // Bolts and Summon return before the final slash branch.
            return;
        }
        else if (attack == VoidAttack.Summon) {
            // Summon shows a 1 m ground ring and a rising shard at each of the three edge points
            // used by the strike burst. Each shard starts 0.6 m up and reaches 2.4 m when the
            // windup ends.
            var summoned = zdo.GetInt("mellarel.beyond.void.summoned");
            for (var i = 0; i < 3; i++) {
                var edge = origin + Quaternion.Euler(0f, (summoned + i) * 137.5f, 0f) * Vector3.forward * 8f;
                Ring(i, edge, 1f);
                ShowShard(i, Ground(edge) + Vector3.up * (.6f + (float)(elapsed / Math.Max(.1, w)) * 1.8f), Quaternion.Euler(0, (float)now * 90, 30), true, 1.5f);
            }
            return;
        }
        else if (attack != VoidAttack.Field && elapsed >= w) Slash(origin, direction, Mathf.Clamp01((float)(elapsed - w) / f), attack == VoidAttack.Sweep || (attack == VoidAttack.Assault && (seq & 1) == 0), false);
    }

    /// <summary>
    /// Shows the brood seed and its impacts, only while VoidBrood and all seed parts exist and the
    /// body is alive. A change in the cast count clears the seed trail. The seed is visible in
    /// flight (state 1, 0 to 4 s after launch), placed by VoidBrood.Position, or during an
    /// unstaggered Field windup, held at the brood's emission point.
    /// </summary>
    private void PresentBrood(ZDO zdo, double now)
    {
        if (_brood == null || _seed == null || _seedRenderer == null || _seedTrail == null ||
            _body.IsDead() || _body.GetHealth() <= 0f) return;
        var casts = zdo.GetInt("mellarel.beyond.void.brood.casts");
        if (casts != _seedCast) { _seedCast = casts; _seedTrail.Clear(); }

        var impact = zdo.GetLong("mellarel.beyond.void.brood.impactTime");
        // A new impact stamp is presented once, as bursts in slots 0 and 1, and only if it is
        // under 0.8 s old. A stamp still in the future is not recorded, so a later tick tries it
        // again.
        if (impact > 0 && impact != _seedImpact) {
            var age = now - impact / 1e7;
            if (age >= 0) { _seedImpact = impact; if (age < .8) {
                var point = zdo.GetVec3("mellarel.beyond.void.brood.impact", transform.position);
                Burst(0, point, zdo.GetVec3("mellarel.beyond.void.brood.normal", Vector3.up), now, 2.7f, true);
                // Slots 0 and 1 are shared with attack bursts, so a seed impact restarts whatever
                // those slots were showing.
                Burst(1, point + Vector3.up * .4f, Vector3.up, now, 1.8f, false);
            } }
        }

        var broodAge = now - zdo.GetLong("mellarel.beyond.void.brood.launch") / 1e7;
        var moving = zdo.GetInt("mellarel.beyond.void.brood.state") == 1 && broodAge >= 0 && broodAge <= 4;
        var attack = (VoidAttack)zdo.GetInt("mellarel.beyond.void.attack");
        var attackAge = now - zdo.GetLong("mellarel.beyond.void.start") / 1e7;
        var emitting = attack == VoidAttack.Field && attackAge >= 0 && attackAge < VoidCreatureRules.Windup(VoidAttack.Field) &&
            _body.IsStaggering() == false;
        if (!moving && !emitting) return;
        
        var position = moving
            ? VoidBrood.Position(zdo, (float)broodAge)
            : _brood.CurrentEmissionPoint;
        // While charging, the seed grows from 0.2 to 1 over the Field windup. At 40% of the windup
        // its scale is 0.2 + 0.8*0.4 = 0.52.
        var scale = moving ? 1f : Mathf.Lerp(.2f, 1f, (float)attackAge / VoidCreatureRules.Windup(VoidAttack.Field));
        _seed.SetPositionAndRotation(position, Quaternion.Euler((float)now * 110f, (float)now * 140f, 25f));
        // A 7% pulse at 12 radians a second rides on the base scale. The trail emits only while
        // the seed is in flight.
        _seed.localScale = new Vector3(.65f, .9f, .65f) * (scale * (1f + .07f * Mathf.Sin((float)now * 12f)));
        _seedRenderer.enabled = true; _seedTrail.emitting = moving;
        if (_seedCore != null) {
            _seedCore.enabled = true;
            _seedCore.transform.localRotation = Quaternion.Euler(0f, (float)now * -70f, 0f);
        }
        // Seed particles are limited to two sparks and one smoke puff every 0.08 s, sized by the
        // seed's scale.
        if (now >= _nextSeedParticles) {
            _nextSeedParticles = now + .08;
            _sparks.Emit(new ParticleSystem.EmitParams { position = position, velocity = Vector3.up * .35f,
                startLifetime = .4f, startSize = .2f * scale, startColor = new Color(.8f, .25f, 1f) }, 2);
            _smoke.Emit(new ParticleSystem.EmitParams { position = position, velocity = Vector3.up * .25f, startLifetime = .7f, startSize = .75f * scale }, 1);
        }
    }

    /// <summary>
    /// Places shard i for this tick and enables its mesh and core; Update hides them again next
    /// tick unless this is called again. Scale multiplies a base of (0.4, 0.35, 0.4). Trail width
    /// is at least 0.32 × scale, so trailWidth wins only when it is larger. A trailing shard also
    /// emits one spark at its position on each call.
    /// </summary>
    private void ShowShard(int i, Vector3 point, Quaternion rotation, bool trail, float scale = 1, float trailWidth = 0.25f)
    {
        _shards[i].SetPositionAndRotation(point, rotation);
        _shards[i].localScale = new Vector3(.4f, .35f, .4f) * scale;
        _shardRenderers[i].enabled = _shardCores[i].enabled = true;
        _shardCores[i].transform.localRotation = Quaternion.Euler(0f, (float)VoidCreatureAgent.Now * 140f + i * 60, 0f);
        _trails[i].emitting = trail; _trails[i].startWidth = Mathf.Max(trailWidth, .32f * scale);
        if (trail) _sparks.Emit(new ParticleSystem.EmitParams { position = point, velocity = Vector3.up * .2f, startLifetime = .25f, startSize = .12f, startColor = new Color(.8f, .4f, 1f) }, 1);
    }

    /// <summary>
    /// For Bolts only, turns each shard's recorded hit into one burst in slot i. _contacts makes
    /// each shard handled once per sequence. An impact time of zero marks it handled with no burst,
    /// a future time waits for later ticks, and a hit older than 0.55 s is marked without a burst.
    /// </summary>
    private void PresentContacts(ZDO zdo, double now)
    {
        var done = zdo.GetInt("mellarel.beyond.void.shardDone");
        if (zdo.GetInt("mellarel.beyond.void.attack") != (int)VoidAttack.Bolts) return;
        for (var i = 0; i < 3; i++)
        {
            var bit = 1 << i; if ((done & bit) == 0 || (_contacts & bit) != 0) continue;
            var time = zdo.GetLong("mellarel.beyond.void.impactTime" + i);
            if (time == 0) { _contacts |= bit; continue; }
            var age = now - time / 1e7; if (age < 0) continue;
            _contacts |= bit; if (age <= .55) Burst(i, zdo.GetVec3("mellarel.beyond.void.impact" + i, transform.position),
                zdo.GetVec3("mellarel.beyond.void.impactNormal" + i, Vector3.up), now, 1f, true);
        }
    }

    /// <summary>
    /// Starts burst slot 0 to 2 at now. It records the normal, the scale and a point lifted 0.035
    /// along the normal for DrawBursts' ring, and passes the same data to the bloom. It then emits
    /// 24 sparks, 5 smoke puffs and 8 splinters at once. Calling it again on a busy slot restarts
    /// that slot.
    /// </summary>
    private void Burst(int slot, Vector3 point, Vector3 normal, double now, float scale, bool sound)
    {
        _burstStart[slot] = now;
        // A normal with squared length under 0.01 falls back to world up.
        _burstNormal[slot] = normal.sqrMagnitude < .01f ? Vector3.up : normal.normalized;
        _burstScale[slot] = scale;
        _burstPoint[slot] = point + _burstNormal[slot] * .035f;
        _blooms.Burst(slot, point, _burstNormal[slot], now, scale);
        _burstRings[slot].transform.position = _burstPoint[slot];
        // Evenly distributed on a hemisphere aligned with the measured contact.
        for (var i = 0; i < 24; i++)
        {
            // Heights step evenly from 1 - 1/24 ≈ 0.958 down to -0.958, and each point turns
            // 2.399963 rad further round. For i=0, upward is 0.958 and side is 0.286. Points
            // facing away from the normal are mirrored.
            var upward = 1f - 2f * (i + .5f) / 24f; var angle = i * 2.399963f; var side = Mathf.Sqrt(1 - upward * upward);
            var local = new Vector3(Mathf.Cos(angle) * side, upward, Mathf.Sin(angle) * side);
            if (Vector3.Dot(local, _burstNormal[slot]) < 0) local = -local;
            // Every third spark is larger and paler. Lifetimes cycle through five steps from 0.28
            // s to 0.5 s.
            _sparks.Emit(new ParticleSystem.EmitParams
            {
                position = point,
                velocity = (local * 2.8f + _burstNormal[slot] * 0.8f) * scale,
                startLifetime = 0.28f + i % 5 * 0.055f,
                startSize = (i % 3 == 0 ? 0.16f : 0.08f) * scale,
                startColor = i % 3 == 0 ? new Color(.9f, .75f, 1f) : new Color(.5f, .12f, 1f)
            }, 1);
        }
        _smoke.Emit(new ParticleSystem.EmitParams
        {
            position = point,
            startSize = .6f * scale,
            startLifetime = .65f,
            velocity = _burstNormal[slot] * .7f
        }, 5);
        // Splinters use the same angular step with three rising heights. Their speed and size stop
        // growing past scale 2, so a 2.7 burst throws them like a 2 burst.
        for (var i = 0; i < 8; i++)
        {
            var angle = i * 2.399963f;
            var local = new Vector3(Mathf.Cos(angle), .5f + i % 3 * .25f, Mathf.Sin(angle));
            _splinters.Emit(new ParticleSystem.EmitParams
            {
                position = point + _burstNormal[slot] * .1f,
                velocity = (local * 2 + _burstNormal[slot]) * Mathf.Min(scale, 2f),
                startLifetime = .45f + i % 3 * .12f,
                startSize = .09f * Mathf.Min(scale, 2f),
                rotation3D = new Vector3(i * 47, i * 73, i * 29),
                startColor = Color.white
            }, 1);
        }
        // Some strikes strobe but do not call aloud: the visual can outlast its
        // audio, and a speaker is a finite per-creature resource.
        if (sound) VoidSound.Play(_burstAudio[slot], 1, _agent.Kind, 0.8f);
    }

    /// <summary>
    /// Animates each live slot for 0.45 s. As t runs from 0 to 1, the ring radius grows as (0.15 +
    /// 1.1 t) × scale in the plane of the normal, and width and alpha fall to zero. Example: scale
    /// 1.6 at t = 0.5 gives radius 1.12 and width 0.065. Slots outside that window are skipped and
    /// stay hidden from Update's reset.
    /// </summary>
    private void DrawBursts(double now)
    {
        _blooms.Draw(now);
        for (var slot = 0; slot < 3; slot++)
        {
            // The ring transform is moved every tick regardless, so its speaker stays at the last
            // burst point.
            _burstRings[slot].transform.position = _burstPoint[slot];
            var t = (float)(now - _burstStart[slot]) / .45f;
            if (t < 0 || t >= 1) continue;
            // Rotating world up onto the normal lays the circle on the surface that was hit.
            var rotation = Quaternion.FromToRotation(Vector3.up, _burstNormal[slot]);
            var radius = (0.15f + 1.1f * t) * _burstScale[slot];
            var center = _burstRings[slot].transform.position;
            for (var p = 0; p <= Segments; p++)
            {
                var a = p / (float)Segments * Mathf.PI * 2;
                _points[slot][p] = center + rotation * new Vector3(Mathf.Sin(a) * radius, 0, Mathf.Cos(a) * radius);
            }
            _burstRings[slot].enabled = true; _burstRings[slot].SetPositions(_points[slot]);
            _burstRings[slot].widthMultiplier = 0.13f * (1f - t);
            _burstRings[slot].startColor = _burstRings[slot].endColor = new Color(.8f, .46f, 1f, 1f - t);
        }
    }

    /// <summary>
    /// Fills _slashPoints with a 70° arc whose centre swings from -full to +full as t goes from 0
    /// to 1, then hands it to Ribbon. The Sentinel kind uses a narrower ±75° swing, lower heights
    /// and a shorter reach. Angles past the limit are clamped: at t=0 for other kinds, the arc from
    /// -135° to -65° collapses its first half onto -100°.
    /// </summary>
    private void Slash(Vector3 origin, Vector3 direction, float t, bool reverse, bool rising)
    {
        var ordered = _agent.Kind == VoidKind.Sentinel;
        var full = ordered ? 75f : 100f;
        // Enough travelling span to read the blade carving the arc while leaving
        // a tail; also reads the horizontal bend as a blade *moving*, not a chart.
        var angle = Mathf.Lerp(-full, full, t) * (reverse ? -1 : 1);
        for (var i = 0; i < _slashPoints.Length; i++)
        {
            var n = i / (float)(_slashPoints.Length - 1);
            var arc = Mathf.Clamp(angle + (n - .5f) * 70f, -full, full);
            var direction_xz = Quaternion.Euler(0, arc, 0) * direction;
            // Without the Sentinel rule, a rising cut lifts the whole arc from 0.7 m to 3.1 m over
            // t. A reversed cut slopes from 2.9 m down to 1.2 m along the arc. Otherwise the arc
            // climbs from 1.4 m to 1.8 m.
            var height = rising ? 0.7f + t * 2.4f : reverse ? 2.9f - n * 1.7f
                : 1.4f + n * 0.4f;
            if (ordered)
                height = rising ? 0.8f + t
                    // The sentinel commits at head height and cuts flat.
                    : 0.95f + Mathf.Sin(n * Mathf.PI) * 0.45f;
            // Reach from the origin: the Sentinel uses 2.1 m rising or 4.05 m flat, other kinds
            // 2.7 m or 6.85 m.
            var distance = ordered ? rising ? 2.1000001f : 4.0499997f : rising ? 2.7f : 6.85f;
            _slashPoints[i] = origin + direction_xz * distance + Vector3.up * height;
        }
        Ribbon(ordered ? .75f : 1.2f);
    }

    /// <summary>
    /// Builds a horizontal circle of 33 points at the given height and draws it through the same
    /// ribbon as the slash. The first and last points coincide, and Ribbon's taper thins the
    /// surface toward that seam.
    /// </summary>
    private void EnergyRing(Vector3 center, float radius, float height, float thickness)
    {
        for (var i = 0; i < _slashPoints.Length; i++)
        {
            var a = i / (float)(_slashPoints.Length - 1) * Mathf.PI * 2;
            _slashPoints[i] = center + new Vector3(Mathf.Sin(a) * radius, height, Mathf.Cos(a) * radius);
        }
        Ribbon(thickness);
    }

    /// <summary>
    /// Shows the current _slashPoints as a thin line plus the crescent mesh. The mesh is two
    /// crossed strips, one vertical and one horizontal, whose width follows a sine so both ends
    /// close to zero. Vertices are stored in the slash transform's local space because the mesh
    /// renders under that transform. Bounds are recalculated so culling follows the moved vertices.
    /// </summary>
    private void Ribbon(float thickness)
    {
        _slash.enabled = true; _slash.SetPositions(_slashPoints); _slash.widthMultiplier = 0.12f;
        _slash.startColor = new Color(.95f, .7f, 1f, .5f); _slash.endColor = new Color(1f, .9f, 1f, 1f);
        for (var i = 0; i < _slashPoints.Length; i++)
        {
            var taper = Mathf.Max(0, Mathf.Sin(i / (_slashPoints.Length - 1f) * Mathf.PI));
            // Horizontal direction at right angles to the path at point i: the chord between its
            // neighbours, clamped at the ends, crossed with up.
            var tangent = Vector3.Cross(_slashPoints[Math.Min(_slashPoints.Length - 1, i + 1)] - _slashPoints[Math.Max(0, i - 1)], Vector3.up).normalized;
            for (var side = 0; side < 2; side++)
            {
                var vertex = i * 4 + side * 2;
                // Side 0 spreads up and down, and side 1 spreads sideways at 70% of that width.
                // Half the thickness goes each way, so at the midpoint of a 1.2 ribbon the
                // vertical strip spans 1.2 m.
                var offset = (side == 0 ? Vector3.up : tangent * .7f) * thickness * taper * .5f;
                _ribbonVertices[vertex] = _slash.transform.InverseTransformPoint(_slashPoints[i] + offset);
                _ribbonVertices[vertex + 1] = _slash.transform.InverseTransformPoint(_slashPoints[i] - offset);
                // One edge of each strip carries most of the alpha and the other only 0.15, all
                // scaled by the same taper.
                _ribbonColors[vertex] = new Color(.7f, .22f, 1f, (side == 0 ? .8f : .55f) * taper);
                _ribbonColors[vertex + 1] = new Color(.35f, .06f, .8f, .15f * taper);
            }
        }
        _crescent.vertices = _ribbonVertices; _crescent.colors = _ribbonColors; _crescent.RecalculateBounds();
        _crescentRenderer.enabled = true;
        SurfaceParticles(_slashPoints);
    }

    /// <summary>
    /// All callers share one limit of one batch per 0.08 s. Each batch emits three sparks at points
    /// a third of the path apart, pushed up and horizontally away from the creature. The sampling
    /// start advances by 5 per batch, so the sparks walk along the path; for 33 points, one batch
    /// samples 0, 11 and 22 and the next 5, 16 and 27.
    /// </summary>
    private void SurfaceParticles(Vector3[] points)
    {
        var now = VoidCreatureAgent.Now;
        if (now < _nextSurfaceParticles) return;
        _nextSurfaceParticles = now + .08;
        for (var i = 0; i < 3; i++)
        {
            var index = (_particleSample + i * points.Length / 3) % points.Length;
            var offset = points[index]; var outward = offset - transform.position; outward.y = 0;
            if (outward.sqrMagnitude > .001f) outward.Normalize();
            _sparks.Emit(new ParticleSystem.EmitParams
            {
                position = offset,
                velocity = Vector3.up * (0.6f + i * 0.3f) + outward * 0.7f,
                startLifetime = 0.35f + i * 0.07f,
                startSize = _agent.Kind == VoidKind.Ordered ? .18f : .12f,
                startColor = i == 0 ? new Color(.9f, .65f, 1f) : new Color(.62f, .08f, 1f)
            }, 1);
        }
        // _particleSample runs 0, 5, 10, 15 and so on, so this smoke puff is emitted every third
        // batch.
        if (_particleSample % 3 == 0)
            _smoke.Emit(new ParticleSystem.EmitParams { position = points[_particleSample % points.Length], velocity = Vector3.up * .35f, startLifetime = .6f, startSize = .55f }, 1);
        _particleSample += 5;
    }
    /// <summary>
    /// The crescent mesh was created at runtime by this component, so it is destroyed along with
    /// it, and the footprint is disposed.
    /// </summary>
    private void OnDestroy()
    {
        if (_crescent != null) Destroy(_crescent);
        _footprint?.Dispose();
    }

    /// <summary>
    /// Adds a hidden child with the energy material, used as the glowing inner core of a shard or
    /// the seed.
    /// </summary>
    private static MeshRenderer Core(Transform parent, Mesh mesh)
    {
        var go = new GameObject("BeyondFlowingEnergyHeart"); go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = VoidAttackAssets.Energy;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false; renderer.enabled = false;
        return renderer;
    }

    private void Wake(int line, Vector3 origin, Vector3 end, Vector3 dir, float side)
    {
        var lateral = Vector3.Cross(Vector3.up, dir) * side;
        for (var i = 0; i <= Segments; i++) { var t = i / (float)Segments; _points[line][i] = Vector3.Lerp(origin, end, t) + lateral * (0.7f + t * 0.5f) + Vector3.up * (0.5f + Mathf.Sin(t * Mathf.PI) * 0.5f); }
        _lines[line].enabled = true; _lines[line].widthMultiplier = .13f; _lines[line].SetPositions(_points[line]);
        if (line == 1) SurfaceParticles(_points[line]);
    }
    /// <summary>
    /// Draws a 49-point circle on line `line`, dropping each point onto the ground separately.
    /// </summary>
    private void Ring(int line, Vector3 center, float radius)
    {
        for (var i = 0; i <= 48; i++) { var a = i / 48f * Mathf.PI * 2; _points[line][i] = Ground(center + new Vector3(Mathf.Sin(a) * radius, 0, Mathf.Cos(a) * radius)); }
        _lines[line].enabled = true; _lines[line].SetPositions(_points[line]);
    }
    /// <summary>
    /// Casts 6 m straight down from 3 m above the point against solid layers, ignoring triggers, so
    /// it finds ground from 3 m above to 3 m below. The hit point, or the original point if nothing
    /// is hit, is raised 0.06 m.
    /// </summary>
    private static Vector3 Ground(Vector3 point)
    {
        return Physics.Raycast(point + Vector3.up * 3, Vector3.down, out var hit, 6, VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * .06f : point + Vector3.up * .06f;
    }
}
