/*
 * Runs a blob creature's area attack through its network record (ZDO) and draws that attack on
 * every client. VoidBlobAgent acts only on the owning client: it schedules attacks, starts a
 * wind-up at a point snapped to the ground, and later deals spirit damage once to each hostile
 * character in range. VoidBlobEffects writes nothing to the record. It reads the same keys (seq,
 * start, origin, resolved, release, hits) and shows the warning ring, release flash, particles,
 * sounds and a stagger squash. Timestamps are stored as longs and divided by 1e7 to compare with
 * VoidCreatureAgent.Now in seconds.
 */
using System;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed class VoidBlobAgent : MonoBehaviour
    {
        /// <summary>
        /// Prefix for every per-blob record field. VoidBlobEffects builds the same keys, so
        /// changing it here breaks what observers see.
        /// </summary>
        internal const string Key = "mellarel.beyond.void.blob.";
        private Character _body;
        private MonsterAI _ai;
        private ZNetView _view;
        /// <summary>
        /// Last attack sequence this instance handled. The -1 start makes the first owner Update
        /// treat the current sequence as new.
        /// </summary>
        private int _sequence = -1;
        private bool _started;
        /// <summary>
        /// Cleared whenever ownership is lost, so a client that regains ownership works out again
        /// whether it may still resolve the running attack.
        /// </summary>
        private bool _wasOwner;
        /// <summary>
        /// True only when this owner saw the attack early enough. It is passed to
        /// VoidBlobRules.CanResolve.
        /// </summary>
        private bool _ownedBeforeRelease;
        /// <summary>
        /// Guards OnDeath so it is called at most once per instance.
        /// </summary>
        private bool _finishingDeath;
        /// <summary>
        /// A missing start key reads as 0, so the age worked out from it equals Now and lands
        /// outside every attack window.
        /// </summary>
        internal static double StartTime(ZDO zdo)
        { return zdo.GetLong(Key + "start", 0L)/1e7; }

        /// <summary>
        /// Only a valid owner sets anything up. The initialized flag keeps a later owner's Start
        /// from moving the attack schedule after an ownership handoff.
        /// </summary>
        private void Start()
        {
            _body = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _started = true;
            if (!_view.IsValid() || !_view.IsOwner()) return;
            _ai.SetDespawnInDay(false); _ai.SetEventCreature(false);
            ZDO record = _view.GetZDO();
            RiftEncounterCreature definition;
            // Ungoverned blobs, which have no rift definition, get the developer and loot-event
            // flags once and are set up through PovAdapter on each owner Start.
            bool governed = RiftCreatures.TryDefinition(record, out definition);
            if (!record.GetBool(Key + "initialized", false))
            {
                record.Set(Key + "initialized", true);
                if (!governed)
                {
                    record.Set("mellarel.beyond.void.developer", true);
                    record.Set("pt.loot.event", true);
                }
                // The first attack comes 1.5 s plus the phase offset after now, and Math.Max keeps
                // any later time already stored. Example: Now=100 with offset 0.4 gives
                // next=Ticks(101.9).
                double now = VoidCreatureAgent.Now+1.5+record.GetFloat(Key + "phaseOffset", 0f);
                record.Set(Key + "next",
                    Math.Max(record.GetLong(Key + "next", 0L), VoidCreatureAgent.Ticks(now)));
            }
            if (!governed) new global::Beyond.Plugin.Integration.PovAdapter().ConfigureVoidTest(_body);
        }

        /// <summary>
        /// Sets a sibling's phase offset by slot so the attacks of grouped blobs are spread out.
        /// Start also reads this value. Math.Max never moves an existing schedule earlier.
        /// </summary>
        internal static void ConfigureSibling(ZDO record, int slot, double now)
        {
            float offset = (float)VoidCombatRevision.InitialBlobOffset(slot);
            record.Set(Key + "phaseOffset", offset);
            record.Set(Key + "next",
                Math.Max(record.GetLong(Key + "next", 0L), VoidCreatureAgent.Ticks(now + 1.5 + offset)));
        }

        /// <summary>
        /// The attack may start only for a living owner once Now has passed the stored next time.
        /// </summary>
        internal bool CanStart()
        {
            return _started && _view.IsValid() && _view.IsOwner() && !_body.IsDead() && _body.GetHealth() > 0f
                && VoidCreatureAgent.Now >= _view.GetZDO().GetLong(Key + "next", 0L)/1e7;
        }

        /// <summary>
        /// Starts one attack. A 3 m downward raycast from half a metre up snaps the origin to solid
        /// ground, and without a hit the origin stays at the transform. Hits, release and resolved
        /// are reset in the same pass that raises seq. A cooldown of 3.6 s follows, so now=50 gives
        /// start=50 and next=53.6.
        /// </summary>
        internal void Begin()
        {
            if (!CanStart()) return;
            ZDO zdo = _view.GetZDO();
            double now = VoidCreatureAgent.Now;
            Vector3 origin = transform.position;
            RaycastHit hit;
            if (Physics.Raycast(origin+Vector3.up*0.5f, Vector3.down, out hit, 3f,
                    VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore)) origin = hit.point;
            zdo.Set(Key + "origin", origin); zdo.Set(Key + "hits", "");
            zdo.Set(Key + "release", 0L); zdo.Set(Key + "resolved", false);
            zdo.Set(Key + "start", VoidCreatureAgent.Ticks(now));
            zdo.Set(Key + "seq", zdo.GetInt(Key + "seq", 0)+1);
            zdo.Set(Key + "next", VoidCreatureAgent.Ticks(now + 3.6));
            // Reading the raised seq back means Update sees no new sequence, and
            // _ownedBeforeRelease stays true for the attack this owner began.
            _sequence = zdo.GetInt(Key + "seq", 0);
            _ownedBeforeRelease = true;
            _ai.StopMoving();
        }

        /// <summary>
        /// Tells the caller to hold the blob still. This is always so while it staggers, and
        /// otherwise during the first 1.2 s of an attack. Non-owners always get false.
        /// </summary>
        internal bool HoldMovement()
        {
            if (!_started || !_view.IsValid() || !_view.IsOwner()) return false;
            if (_body.IsStaggering()) { _ai.StopMoving(); return true; }
            ZDO zdo=_view.GetZDO(); double age=VoidCreatureAgent.Now-StartTime(zdo);
            if (zdo.GetInt(Key + "seq", 0)<=0 || age<0 || age>1.2 || _body.IsDead() || _body.IsStaggering()) return false;
            _ai.StopMoving(); return true;
        }

        private void Update()
        {
            if (!_started || !_view.IsValid() || ZDOMan.instance == null || ZNetScene.instance == null) return;
            if (!_view.IsOwner())
            {
                // Forgetting ownership here makes a later takeover run the early-ownership check
                // again.
                _wasOwner = false;
                return;
            }
            ZDO zdo = _view.GetZDO();
            // A blob linked to a parent is destroyed when the parent record is gone, has a
            // different prefab hash from the Void prefab, or has no health left.
            ZDOID parent = zdo.GetZDOID("mellarel.beyond.void.parent");
            if (parent != ZDOID.None)
            {
                ZDO host = ZDOMan.instance.GetZDO(parent);
                if (host == null || host.GetPrefab() != StringExtensionMethods.GetStableHashCode(VoidCreatureRules.Prefab(VoidKind.Void)) || host.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
            }
            double now = VoidCreatureAgent.Now;
            double age = now - StartTime(zdo); int sequence = zdo.GetInt(Key + "seq", 0);
            // On death any pending attack is marked resolved so it can't land. The death time is
            // written once into the record so every owner uses the same time. OnDeath follows 2.2
            // s later: a death at 200 s finishes on the first Update at 202.2 s or later.
            if (_body.IsDead() || _body.GetHealth() <= 0f)
            {
                _ai.StopMoving();
                zdo.Set(Key + "resolved", true);
                long finishing = zdo.GetLong("mellarel.beyond.void.death", 0L);
                if (finishing == 0L) { finishing = VoidCreatureAgent.Ticks(now); zdo.Set("mellarel.beyond.void.death", finishing); }
                if (!_finishingDeath && now-finishing/1e7 >= 2.2) { _finishingDeath = true; _body.OnDeath(); }
                return;
            }
            // On a takeover or a new sequence, the owner counts as early only below 0.85 s of
            // attack age. Example: taking over at age 0.9 marks the attack resolved, so no damage
            // is dealt.
            if (!_wasOwner || _sequence != sequence)
            {
                _wasOwner = true; _sequence = sequence;
                _ownedBeforeRelease = age < 0.85;
                if (!_ownedBeforeRelease && sequence>0) zdo.Set(Key + "resolved", true);
            }
            // A seq of 0 means no attack has started yet.
            if (sequence <= 0 || zdo.GetBool(Key + "resolved", false)) return;
            // Stagger cancels the attack. So does an age past 1.1 s without resolving, which ends
            // it with no damage.
            if (_body.IsDead() || _body.GetHealth() <= 0f || _body.IsStaggering() || age > 1.1)
            { zdo.Set(Key + "resolved", true); return; }
            // Until CanResolve allows the release, nothing is done and Update tries again next
            // frame.
            if (!VoidBlobRules.CanResolve(age, false, _ownedBeforeRelease)) return;
            // Resolved is set before the damage loop so the release runs once. The release time is
            // what VoidBlobEffects uses to start the flash.
            zdo.Set(Key + "resolved", true); zdo.Set(Key + "release", VoidCreatureAgent.Ticks(now));
            // Line-of-sight checks start 0.35 m above the stored origin. The transform position is
            // used only when no origin was stored.
            Vector3 origin = zdo.GetVec3(Key + "origin", transform.position); Vector3 point = origin+Vector3.up*0.35f;
            foreach (Character target in Character.GetAllCharacters())
            {
                if (!VoidCombat.IsHostile(_body, target)) continue;
                Vector3 delta = target.transform.position-origin; delta.y=0f; Vector3 center=target.GetCenterPoint();
                // A target is hit within 3.2 m horizontally (squared compare), within 2.4 m
                // vertically of its centre, and with no solid geometry in the line. Example: a
                // target 2 m by 2 m away is about 2.83 m off, so it is hit.
                if (delta.sqrMagnitude > 3.2f*3.2f ||
                    Mathf.Abs(center.y-point.y) > 2.4f ||
                    Physics.Linecast(point, center, VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore))
                    continue;
                // IDs are kept as "|id|" tokens so one ID can't match inside another. Once the
                // list passes 4096 characters no new targets are added or damaged.
                string id="|"+target.GetZDOID()+"|"; string hits=zdo.GetString(Key + "hits", "");
                if (!hits.Contains(id) && hits.Length<=4096)
                {
                    // Record before Damage: its immediate death callback can finish the finite artefact in this Update pass.
                    zdo.Set(Key + "hits", hits+id);
                    HitData hit=new HitData(); hit.m_point=center; hit.m_dir=(center-point).normalized;
                    hit.m_blockable=true; hit.m_dodgeable=true; hit.m_pushForce=2f; hit.m_hitType=HitData.HitType.EnemyHit;
                    // Base spirit damage is 40, scaled by the blob's level through PovAdapter.
                    hit.m_damage.m_spirit=40f*global::Beyond.Plugin.Integration.PovAdapter.VoidLevelDamage(_body); hit.SetAttacker(_body);
                    target.Damage(hit);
                }
            }
        }
    }

    /// <summary>
    /// Shows the blob's attack on each non-headless client only from record fields. It changes no
    /// shared state.
    /// </summary>
    internal sealed class VoidBlobEffects : MonoBehaviour
    {
        private readonly LineRenderer[] _rings = new LineRenderer[3];
        /// <summary>
        /// Each arc uses 49 points: 48 segments, with the last point closing a full circle.
        /// </summary>
        private readonly Vector3[][] _points = new[]{new Vector3[49], new Vector3[49], new Vector3[49]};
        private Renderer[] _membrane = Array.Empty<Renderer>();
        private ZNetView _view;
        private Character _body;
        private AudioSource _audio;
        private ParticleSystem _smoke, _burst;
        private VoidImpactBloom _bloom;
        private MaterialPropertyBlock _glow;
        private Transform _core;
        private Light _light;
        /// <summary>
        /// These last-seen values make sounds and bursts fire once per sequence and once per
        /// release.
        /// </summary>
        private int _sequence=-1;
        private long _release;
        /// <summary>
        /// Next time the throttled Update may run, giving about 30 updates a second.
        /// </summary>
        private float _next;
        private float _nextHop;
        private bool _rising;

        /// <summary>
        /// The squash pivot is the first Animator transform or a skinned root bone that passes
        /// SafeVisual. It is dropped when VoidRevisionAnimation is present, and the warning is
        /// logged only when neither a pivot nor that component exists.
        /// </summary>
        private void Start()
        {
            if (ServerPresentation.Headless) { enabled = false; return; }
            _view=GetComponent<ZNetView>(); _body=GetComponent<Character>(); _membrane=GetComponentsInChildren<Renderer>(); _glow=new MaterialPropertyBlock();
            VoidRevisionAnimation generation=GetComponent<VoidRevisionAnimation>();
            Animator firstAnimator=GetComponentInChildren<Animator>(true);
            if (firstAnimator!=null && SafeVisual(firstAnimator.transform)) _visual=firstAnimator.transform;
            if (_visual==null) foreach(SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.rootBone!=null && SafeVisual(renderer.rootBone)) { _visual=renderer.rootBone; break; }
            if (_visual!=null && generation!=null) _visual=null;
            if (_visual==null && generation==null) Debug.LogWarning("Beyond Void Blob: no collider-free visual pivot for stagger squash; native art inspection required.");
            _audio=gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake=false; _audio.spatialBlend=1f; _audio.minDistance=2f; _audio.maxDistance=32f;
            _audio.rolloffMode=AudioRolloffMode.Linear; _audio.dopplerLevel=0f; _audio.volume=0.65f; _audio.priority=185;
            _core=new GameObject("BeyondBlobSpiritCore").transform; _core.SetParent(transform,false);
            // The core starts at the body's centre point, converted to local space. With
            // VoidRevisionAnimation it is moved to the core bone's rest position.
            _core.localPosition=transform.InverseTransformPoint(_body.GetCenterPoint());
            _core.localScale=new Vector3(0.15f,0.26f,0.15f);
            if (generation==null)
            {
                _core.gameObject.AddComponent<MeshFilter>().sharedMesh=VoidModels.Shape("crystal");
                Renderer spiritRenderer=_core.gameObject.AddComponent<MeshRenderer>(); spiritRenderer.sharedMaterial=VoidModels.Materials[2];
                spiritRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            else
            {
                Transform mount=generation.Bone("core");
                if (mount!=null) { _core.SetParent(mount,false); _core.localPosition=generation.Rest("core"); }
            }
            _light=_core.gameObject.AddComponent<Light>(); _light.color=VoidBlob.SpiritGlow; _light.range=2.2f; _light.intensity=0.4f; _light.shadows=LightShadows.None;
            _bloom=new VoidImpactBloom(transform,1);
            for (int i=0;i<3;i++)
            {
                GameObject child=new GameObject("BeyondBlobPulseArc"+i); child.transform.SetParent(transform,false);
                LineRenderer ring=child.AddComponent<LineRenderer>(); _rings[i]=ring; ring.sharedMaterial=VoidModels.Glow; ring.useWorldSpace=true;
                ring.positionCount=49; ring.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; ring.receiveShadows=false; ring.enabled=false;
            }
            // Smoke emits 3 particles a second. Its alpha rises to 0.7 at 20% of its life and
            // fades to zero.
            _smoke=Particles("BeyondBlobDarkWisps",true,14); var main=_smoke.main;
            main.startLifetime=new ParticleSystem.MinMaxCurve(1.1f,1.8f); main.startSize=new ParticleSystem.MinMaxCurve(0.32f,0.65f);
            main.startSpeed=0.2f; var emission=_smoke.emission; emission.rateOverTime=3f; var shape=_smoke.shape; shape.enabled=true;
            shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=0.35f; _smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial=VoidModels.Smoke;
            var fade=_smoke.colorOverLifetime; fade.enabled=true; Gradient fadeColor=new Gradient();
            fadeColor.SetKeys(new[]{new GradientColorKey(new Color(0.16f,0.07f,0.23f),0f),new GradientColorKey(new Color(0.07f,0.025f,0.11f),1f)},
                new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(0.7f,0.2f),new GradientAlphaKey(0f,1f)}); fade.color=fadeColor;
            _smoke.Play();
            // The burst has emission turned off and shows only on explicit Emit calls.
            _burst=Particles("BeyondBlobSpiritBurst",false,48); var burstMain=_burst.main; burstMain.startLifetime=new ParticleSystem.MinMaxCurve(0.35f,0.7f);
            burstMain.startSize=new ParticleSystem.MinMaxCurve(0.1f,0.22f); burstMain.startSpeed=new ParticleSystem.MinMaxCurve(2.8f,5.2f);
            burstMain.startColor=new Color(0.65f,0.03f,1f,0.95f); var burstShape=_burst.shape; burstShape.enabled=true;
            burstShape.shapeType=ParticleSystemShapeType.Sphere; burstShape.radius=0.18f; var burstFade=_burst.sizeOverLifetime; burstFade.enabled=true;
            burstFade.size=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.Linear(0f,1f,1f,0f));
        }

        /// <summary>
        /// Each system is built on an inactive object so its settings are in place before it turns
        /// on. It sits at the core's local position, so _core must exist first. Only looping
        /// systems keep emission on.
        /// </summary>
        private ParticleSystem Particles(string name, bool loop, int maximum)
        {
            GameObject child=new GameObject(name); child.transform.SetParent(transform,false); child.transform.localPosition=_core.localPosition; child.SetActive(false);
            ParticleSystem system=child.AddComponent<ParticleSystem>(); var main=system.main; main.playOnAwake=false; main.loop=loop; main.duration=2f;
            main.simulationSpace=ParticleSystemSimulationSpace.World; main.maxParticles=maximum; var emission=system.emission; emission.enabled=loop;
            Renderer renderer=child.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=VoidModels.Glow; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
            child.SetActive(true); return system;
        }

        /// <summary>
        /// The squash pose is undone before the throttle check, so LateUpdate's offsets never build
        /// up over frames.
        /// </summary>
        private void Update()
        {
            RestoreVisual();
            if (_view == null || !_view.IsValid() || Time.time < _next) return; _next=Time.time+0.033f;
            // Rings and bloom are hidden on each throttled tick and drawn again only while their
            // conditions still hold.
            foreach (LineRenderer ring in _rings) ring.enabled=false; _bloom.Hide();
            bool alive=!_body.IsDead() && _body.GetHealth()>0f;
            // With no local player the distance is MaxValue, so smoke, light and all effects stay
            // off.
            float distance=Player.m_localPlayer==null ? float.MaxValue : (Player.m_localPlayer.transform.position-transform.position).sqrMagnitude;
            bool near = distance < 65*65;
            var emission=_smoke.emission; emission.enabled=near&&alive;
            _light.enabled=distance<35*35&&alive;
            if (!near) return;
            ZDO zdo=_view.GetZDO(); double now=VoidCreatureAgent.Now, age=now-VoidBlobAgent.StartTime(zdo); int sequence=zdo.GetInt(VoidBlobAgent.Key + "seq", 0);
            long stagger=zdo.GetLong("mellarel.beyond.void.staggerStart",0L); double staggerAge=now-stagger/1e7;
            // A new stagger start plays the burst and sound once, and only while it is under 0.25
            // s old and the body is staggering. Clients that arrive late don't replay it.
            if (stagger>0L && stagger!=_staggerCue && staggerAge>=0)
            {
                _staggerCue=stagger;
                if (staggerAge<0.25 && alive && _body.IsStaggering())
                {
                    _burst.transform.position=_body.GetCenterPoint(); _burst.Emit(16); VoidSound.Play(_audio,1,VoidKind.Blob,0.35f); _audio.pitch=1.8f;
                }
            }
            // This uses the owner's 0.85 s early window. Example: age 0.425 gives warning 0.5,
            // ring width 0.0725, alpha 0.525 and core scale ×1.4.
            bool winding = alive && sequence > 0 && age >= 0 && age < 0.85 && !zdo.GetBool(VoidBlobAgent.Key + "resolved", false);
            float warning = winding ? Mathf.Clamp01((float)(age / 0.85)) : 0f;
            if (_sequence != sequence)
            {
                _sequence=sequence;
                if (winding) { VoidSound.Play(_audio, 0, VoidKind.Blob, 0.4f); _audio.pitch=1.7f; }
            }
            Vector3 origin=zdo.GetVec3(VoidBlobAgent.Key + "origin", transform.position);
            if (winding)
            {
                Ring(0, origin+Vector3.up*0.08f, 3.2f, 0.035f+0.075f*warning,
                    new Color(0.6f,0.09f,1f,0.2f+0.65f*warning), false);
                _core.localScale=new Vector3(0.15f,0.26f,0.15f)*(1f+warning*0.8f);
            }
            else _core.localScale=new Vector3(0.15f,0.26f,0.15f)*(1f+.08f*Mathf.Sin(Time.time*3f));
            long release=zdo.GetLong(VoidBlobAgent.Key + "release", 0L);
            // Without a release the age is set to 100, so neither the burst nor the flash fires.
            double releaseAge=release<=0? 100:now-release/1e7;
            if (release > 0 && release != _release)
            {
                _release=release;
                // The burst plays only for a release less than 0.8 s old, so late clients skip it.
                if (releaseAge>=0&&releaseAge<0.8)
                {
                    _burst.transform.position=origin+Vector3.up*0.55f; _burst.Emit(36); _bloom.Burst(0, origin,Vector3.up,now,1.65f);
                    VoidSound.Play(_audio, 7, VoidKind.Blob, 0.75f); _audio.pitch=1.65f;
                }
            }
            // The 0.7 s flash draws three arcs at the 3.2 m damage radius: a flat circle and two
            // upright half-arcs. Example: releaseAge 0.35 gives progress 0.5, alpha 0.5 and width
            // 0.14 for ring 0.
            bool flashed = release > 0 && releaseAge >= 0 && releaseAge < 0.7;
            if (flashed)
            {
                float progress = Mathf.Clamp01((float)releaseAge/0.7f);
                float radius=3.2f;
                Color color=new Color(0.72f,0.08f,1f,1f-progress); Vector3 effectCenter=origin+Vector3.up*0.12f;
                Ring(0,effectCenter,radius,0.2f*(1f-progress)+0.04f,color,false);
                Ring(1,effectCenter,radius,0.12f*(1f-progress)+0.025f,color,true);
                Ring(2,effectCenter,radius,0.12f*(1f-progress)+0.025f,color,true);
            }
            _bloom.Draw(now);
            // Emission is 1.1 at rest, up to 2 more from the warning and 2 more from a fading
            // flash.
            float glow = 1.1f + warning*2f + (flashed? 2f*(1f-(float)releaseAge/0.7f):0f);
            _glow.SetColor("_EmissionColor",new Color(.95f,.85f,1f)*glow);
            // Particle renderers are skipped so the block doesn't override their materials.
            foreach (Renderer renderer in _membrane) if (renderer!=null && !(renderer is ParticleSystemRenderer)) renderer.SetPropertyBlock(_glow);
            _light.intensity = 0.3f + warning*0.6f + (flashed? 0.9f : 0f);
            bool rising=_body.GetVelocity().y>0.6f;
            // A hop sound plays when upward speed first passes 0.6, at most once every 0.7 s.
            if (alive && rising && !_rising && Time.time>_nextHop) { _nextHop=Time.time+0.7f; VoidSound.Play(_audio,3,VoidKind.Blob,0.18f); _audio.pitch=1.8f; }
            _rising=rising;
        }
        /// <summary>
        /// Only a strict descendant with no Collider or Rigidbody anywhere below it qualifies, so
        /// squashing it can't move physics.
        /// </summary>
        private bool SafeVisual(Transform candidate) { return candidate != transform && candidate.IsChildOf(transform) && candidate.GetComponentsInChildren<Collider>(true).Length == 0 && candidate.GetComponentsInChildren<Rigidbody>(true).Length == 0; }
        private Transform _visual;
        private Vector3 _visualPosition,_visualScale; private Quaternion _visualRotation;
        private bool _visualOffset; private long _staggerCue;

        /// <summary>
        /// Runs after animation has posed the pivot. It saves the pose, then moves, tilts and
        /// flattens the pivot by stagger strength, and RestoreVisual undoes this next Update. The
        /// stagger direction is turned into local space and defaults to backward. A shake of
        /// sin(35·age)·exp(−9·age) dies away quickly.
        /// </summary>
        private void LateUpdate()
        {
            if (_visual == null || _view == null || !_view.IsValid() || !_body.IsStaggering() || _body.IsDead()) return;
            ZDO zdo = _view.GetZDO(); double cue = zdo.GetLong("mellarel.beyond.void.staggerStart",0L)/1e7;
            float age = Mathf.Max(0f,(float)(VoidCreatureAgent.Now-cue));
            float strength = VoidStaggerRules.Strength(age,0.8);
            if (strength <= 0f) return;
            _visualPosition=_visual.localPosition; _visualRotation=_visual.localRotation; _visualScale=_visual.localScale; _visualOffset=true;
            Vector3 local=transform.InverseTransformDirection(zdo.GetVec3("mellarel.beyond.void.staggerDirection",-transform.forward));
            _visual.localPosition += new Vector3(local.x*.12f,-0.1f,local.z*.12f)*strength;
            _visual.localRotation *= Quaternion.Euler(-12f*strength,0f,-local.x*14f*strength+Mathf.Sin(age*35f)*Mathf.Exp(-age*9f)*strength*4f);
            _visual.localScale=Vector3.Scale(_visualScale,new Vector3(1f+.24f*strength,1f-.32f*strength,1f+.18f*strength));
        }
        private void RestoreVisual()
        {
            if (!_visualOffset || _visual == null) return;
            _visual.localPosition=_visualPosition; _visual.localRotation=_visualRotation; _visual.localScale=_visualScale;
            _visualOffset=false;
        }
        /// <summary>
        /// Restoring on disable leaves the pivot in its real pose.
        /// </summary>
        private void OnDisable() { RestoreVisual(); }
        /// <summary>
        /// Flat rings sweep 0 to 2π around the centre. Dome arcs sweep 0 to π and rise to 0.65 of
        /// the radius: index 1 in the x-y plane, the others in the z-y plane.
        /// </summary>
        private void Ring(int index,Vector3 center,float radius,float width,Color color,bool dome)
        {
            LineRenderer ring=_rings[index]; ring.enabled=true; ring.widthMultiplier=width; ring.startColor=ring.endColor=color;
            for (int p=0;p<49;p++)
            {
                float angle=p/48f*Mathf.PI*(dome?1f:2f);
                float c=Mathf.Cos(angle)*radius;
                _points[index][p]=center+(dome? (index==1? new Vector3(c,Mathf.Sin(angle)*radius*.65f,0):new Vector3(0,Mathf.Sin(angle)*radius*.65f,c))
                    : new Vector3(c,0,Mathf.Sin(angle)*radius));
            }
            ring.SetPositions(_points[index]);
        }
    }
}
