/*
 * Every frame after the other updates, picks one clip for this conclave creature from its
 * networked state. The order of checks is: a docked Hopper is hidden, then death, stagger, Sapper
 * shield break, an attack cast, Hopper return-to-dock, spawn, Medic pulse, and finally walk/run or
 * idle. It then poses the rig, cross-fades from the previous pose whenever the clip or cast
 * changes, and drives renderer opacity and tint through one shared property block. Start must run
 * first to bind the bones. GaitPhase, CurrentClip and CurrentTime expose the result to other
 * components such as ConclaveAudio.
 */
using UnityEngine;

namespace Beyond.Plugin.World {
    internal sealed class ConclaveAnimation : MonoBehaviour {
        public Core.ConclaveKind Kind;
        Character _body;
        ZNetView _view;
        ConclaveArt.Model _model;
        /// <summary>
        /// Bones are bound by child index, so the rig's children must follow the same order as
        /// _model.Names.
        /// </summary>
        Transform[] _bones = System.Array.Empty<Transform>();
        Renderer[] _renderers = System.Array.Empty<Renderer>();
        readonly MaterialPropertyBlock _block = new();
        /// <summary>
        /// _blend at 1 means no fade is in progress; _gaitPhase is used as a fraction of the gait
        /// clip's length, and _idleTime keeps running while standing.
        /// </summary>
        float _blend = 1, _gaitPhase, _runBlend, _idleTime;
        /// <summary>
        /// An empty name means no clip has been chosen yet, so the first clip snaps in without a
        /// cross-fade.
        /// </summary>
        string _last = "";
        /// <summary>
        /// These three arrays hold the pose captured at the last clip or cast change, which is the
        /// starting point of the cross-fade.
        /// </summary>
        Vector3[] _fromP = System.Array.Empty<Vector3>();
        Vector3[] _fromS = System.Array.Empty<Vector3>();
        Quaternion[] _fromQ = System.Array.Empty<Quaternion>();
        bool _running;
        internal float GaitPhase => _gaitPhase;
        bool _docked;
        int _lastCast;
        internal string CurrentClip = "";
        internal float CurrentTime;

        /// <summary>
        /// Binds one bone per model name from the "ConclaveAuthoredRig" child and collects every
        /// renderer under it, including inactive ones.
        /// </summary>
        void Start() {
            _body = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _model = ConclaveArt.For(Kind);
            var root = transform.Find("ConclaveAuthoredRig");
            _bones = new Transform[_model.Names.Length];
            for (var i = 0; i < _bones.Length; ++i) _bones[i] = root.GetChild(i);
            _fromP = new Vector3[_bones.Length];
            _fromS = new Vector3[_bones.Length];
            _fromQ = new Quaternion[_bones.Length];
            _renderers = root.GetComponentsInChildren<Renderer>(true);
        }
        void LateUpdate() {
            if (_body == null || !_view.IsValid()) return;
            var def = Core.ConclaveRoster.For(Kind);
            var z = _view.GetZDO();
            var now = ConclaveAgent.Now;
            var attack = (Core.ConclaveAttack)z.GetInt("mellarel.beyond.conclave.attack");
            var clip = def.Idle;
            var time = 0f;
            var locomotion = false;
            var humanoid = false;
            // A living Hopper in child phase 4 is hidden and not posed at all; _docked makes the
            // renderers switch back on once, on the first frame it leaves that state.
            if (Kind == Core.ConclaveKind.Hopper &&
                z.GetInt("mellarel.beyond.conclave.childPhase") == 4 &&
                _body.GetHealth() > 0 && !_body.IsDead()) {
                foreach (var renderer in _renderers) renderer.enabled = false;
                _docked = true;
                return;
            }
            if (_docked) {
                foreach (var renderer in _renderers) renderer.enabled = true;
                _docked = false;
            }
            if (_body.GetHealth() <= 0 || _body.IsDead()) {
                clip = "Death";
                // With no death stamp the clip is held at its first frame.
                time = z.GetLong("mellarel.beyond.conclave.death") == 0 ? 0 : ConclaveAgent.Age(z, "death", now);
            } else if (z.GetLong("mellarel.beyond.conclave.stagger") > ConclaveAgent.Ticks(now)) {
                clip = "Stagger";
                time = ConclaveAgent.Age(z, "staggerStart", now);
            } else if (Kind == Core.ConclaveKind.Sapper &&
                       z.GetLong("mellarel.beyond.conclave.shieldBreak") > 0 &&
                       ConclaveAgent.Age(z, "shieldBreak", now) < 3) {
                clip = "Shield_Break";
                time = ConclaveAgent.Age(z, "shieldBreak", now);
            } else if (attack != Core.ConclaveAttack.None && ConclaveAgent.Authority(z) &&
                       _model.Clips.TryGetValue(Core.ConclaveRoster.Clip(attack), out var castClip) &&
                       ConclaveAgent.CastAge(z, now) <= castClip.Seconds) {
                clip = castClip.Name;
                time = ConclaveAgent.CastAge(z, now);
                locomotion = attack != Core.ConclaveAttack.None;
            } else if (Kind == Core.ConclaveKind.Hopper &&
                       z.GetInt("mellarel.beyond.conclave.childPhase") == 3 &&
                       z.GetLong("mellarel.beyond.conclave.dockingStart") > 0) {
                clip = "Return_Dock";
                time = ConclaveAgent.Age(z, "dockingStart", now);
                locomotion = true;
            } else if (ConclaveAgent.Age(z, "spawn", now) < _model.Clips[ConclaveAgent.SpawnClip(Kind)].Seconds) {
                clip = ConclaveAgent.SpawnClip(Kind);
                time = ConclaveAgent.Age(z, "spawn", now);
                locomotion = Kind == Core.ConclaveKind.Hopper;
            } else if (Kind == Core.ConclaveKind.Medic && ConclaveAgent.SupportAuthority(z, now)) {
                clip = "Guardian_Pulse";
                // Loops the 1.1–3.1 s span of the pulse clip; for example a heal age of 2.5 s
                // gives 1.1 + 0.5 = 1.6 s.
                time = 1.1f + Mathf.Repeat(ConclaveAgent.Age(z, "healStart", now), 2);
            } else {
                var velocity = _body.GetVelocity(); velocity.y = 0;
                var speed = velocity.magnitude;
                // Hysteresis around the midpoint of walk and run speed: with Walk 2 and Run 6 the
                // handoff is 4 and the band 0.32, so running starts above 4.32 and stops below
                // 3.68.
                var handoff = (def.Walk + def.Run) * 0.5f;
                var band = (def.Run - def.Walk) * 0.08f;
                _running = speed > (handoff + (_running ? -band : band));
                if (speed > 0.06f) {
                    // One accumulated distance phase owns both gait and foot root through
                    // handoff; immediately adopting the destination clock would produce a
                    // one-frame planted-foot step while the authored blend keeps retaining
                    // the opposite foot progression.
                    if (def.Humanoid) {
                        humanoid = true;
                        // The run weight moves at 5 per second toward where the speed sits between
                        // walk and run, so a full switch takes at least 0.2 s.
                        _runBlend = Mathf.MoveTowards(_runBlend, Mathf.InverseLerp(def.Walk, def.Run, speed), Time.deltaTime * 5);
                        clip = def.RunClip;
                        // The cycle length blends both clips' authored values, each multiplied by
                        // its clip duration, then scaled by def.Scale; GaitPhase advances the
                        // phase by this frame's travelled distance against it.
                        var authored = Mathf.Lerp(def.AuthoredWalk * _model.Clips[def.WalkClip].Seconds,
                            def.AuthoredRun * _model.Clips[def.RunClip].Seconds, _runBlend) * def.Scale;
                        _gaitPhase = Core.ConclaveRoster.GaitPhase(_gaitPhase, Time.deltaTime * speed, authored, 1);
                        time = _gaitPhase * _model.Clips[clip].Seconds;
                    } else {
                        clip = _running ? def.RunClip : def.WalkClip;
                        var seconds = _model.Clips[clip].Seconds;
                        var authored = (_running ? def.AuthoredRun : def.AuthoredWalk) * def.Scale;
                        _gaitPhase = Core.ConclaveRoster.GaitPhase(_gaitPhase, Time.deltaTime * speed, authored, seconds);
                        time = _gaitPhase * seconds;
                    }
                    locomotion = true;
                } else {
                    // Free-running idle is not a gait phase. A frozen phase can land on the exact
                    // authored contact keyframe, so keep idle time advancing and park the animator.
                    _idleTime += Time.deltaTime;
                    time = _idleTime;
                }
            }
            var animation = _model.Clips[clip];
            // The cast sequence counts only while the attack's own clip is showing, so a repeat
            // cast of the same attack still restarts the cross-fade.
            var cast = attack != Core.ConclaveAttack.None && clip == Core.ConclaveRoster.Clip(attack)
                ? z.GetInt("mellarel.beyond.conclave.seq") : 0;
            if (_last != clip || cast != _lastCast) {
                // Captures the pose as it stands now, which may be the middle of a fade; _blend
                // then restarts from 0.
                for (var i = 0; i < _bones.Length; ++i) {
                    _fromP[i] = _bones[i].localPosition;
                    _fromQ[i] = _bones[i].localRotation;
                    _fromS[i] = _bones[i].localScale;
                }
                _blend = _last.Length == 0 ? 1 : 0;
                _last = clip; _lastCast = cast;
            }
            var offset = Vector3.zero;
            if (locomotion) {
                // Idle and gait root motion keep only horizontal travel, except on the Hopper;
                // attack root motion comes from ConclaveAgent.Extract.
                offset = attack == Core.ConclaveAttack.None ? animation.Root(time) : ConclaveAgent.Extract(attack, animation, time);
                if (attack == Core.ConclaveAttack.None && Kind != Core.ConclaveKind.Hopper) offset.y = 0;
            }
            // The humanoid gait is posed directly from both clips by phase and run weight, so time
            // and offset are not used there.
            if (humanoid) ConclaveArt.PoseGait(_bones, _model.Clips[def.WalkClip], _model.Clips[def.RunClip], _gaitPhase, _runBlend);
            else ConclaveArt.PoseRig(_bones, animation, time, offset);
            var flying = Kind == Core.ConclaveKind.Hopper &&
                         clip is "Attack_Pass" or "Launch" or "Return_Dock";
            if (flying) {
                for (var i = 0; i < _bones.Length; ++i) {
                    _bones[i].localPosition = ConclaveArt.FlightPoint(_model, animation, time,
                        _bones[i].localPosition, offset, out var roll);
                    _bones[i].localRotation = roll * _bones[i].localRotation;
                }
            }
            // For the first 0.30 s of a Warden lunge, the pose starts from the run cycle continued
            // from the stored takeoff phase. It holds the pure run pose until 0.18 s, then
            // smoothsteps into the lunge by 0.30 s. Writing _gaitPhase keeps the gait phase
            // continuous.
            if (Kind == Core.ConclaveKind.Warden && clip == "Lunge" && time < 0.30f) {
                var run = _model.Clips[def.RunClip];
                var phase = Mathf.Repeat(z.GetFloat("mellarel.beyond.conclave.takeoffPhase") + time / run.Seconds, 1);
                var seconds = phase * run.Seconds;
                var rootOffset = run.Root(seconds);
                rootOffset.y = 0;
                var blend = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.180f, 0.300f, time));
                for (var i = 0; i < _bones.Length; ++i) {
                    run.Joint(seconds, i, out var restPosition, out var restRotation, out var restScale);
                    _bones[i].localPosition = Vector3.Lerp(restPosition - rootOffset, _bones[i].localPosition, blend);
                    _bones[i].localRotation = Quaternion.Slerp(restRotation, _bones[i].localRotation, blend);
                    _bones[i].localScale = Vector3.Lerp(restScale, _bones[i].localScale, blend);
                }
                _gaitPhase = phase;
            }
            // The cross-fade lasts 0.14 s with smoothstep easing: a 0.035 s frame gives a blend of
            // 0.25 and an eased weight of 0.156.
            _blend = Mathf.Min(1, _blend + Time.deltaTime / 0.14f);
            var eased = _blend * _blend * (3 - 2 * _blend);
            if (_blend < 1) for (var i = 0; i < _bones.Length; ++i) {
                _bones[i].localPosition = Vector3.Lerp(_fromP[i], _bones[i].localPosition, eased);
                _bones[i].localRotation = Quaternion.Slerp(_fromQ[i], _bones[i].localRotation, eased);
                _bones[i].localScale = Vector3.Lerp(_fromS[i], _bones[i].localScale, eased);
            }
            // Published before the headless exit, so a server still exposes the chosen clip and
            // time.
            CurrentClip = clip; CurrentTime = time;
            if (ServerPresentation.Headless) return;
            // Scalar channel 0 of the clip drives opacity and channel 1 drives glow energy.
            var alpha = animation.Scalar(time, 0);
            var energy = animation.Scalar(time, 1);
            if (Kind == Core.ConclaveKind.Sapper) alpha *= 0.055f;
            // Draw renderers individually with shared immutable `_model.Alpha/_model.Opaque` materials and MPB opacity. Never
            // mutate or duplicate repository materials in LateUpdate.
            foreach (var renderer in _renderers) {
                if (Kind == Core.ConclaveKind.Scout || (Kind == Core.ConclaveKind.Sapper && renderer.name != "Art0")) { renderer.enabled = false; continue; }
                // The last character of a renderer's name picks its layer (0 body, 1 halo, 2
                // hexagon, 3 break effect); any other ending leaves the renderer as it is.
                var ending = renderer.name[^1] - '0';
                if (ending == 0) {
                    // The body switches to the alpha material only when it is visibly transparent,
                    // that is below 0.999.
                    renderer.sharedMaterial = alpha < 0.999f ? _model.Alpha : _model.Opaque;
                    _block.Clear(); _block.SetColor("_Color", new Color(1, 1, 1, alpha));
                    _block.SetColor("_TintColor", new Color(.7f, .95f, 1, alpha));
                    _block.SetColor("_EmissionColor", Color.white * 1.2f * energy);
                    renderer.SetPropertyBlock(_block);
                } else if (ending == 1) { // pale aqua projected halo
                    _block.Clear(); _block.SetColor("_TintColor", new Color(.12f, .85f, 1, .55f * energy * alpha));
                    _block.SetColor("_Color", new Color(.12f, .85f, 1, .55f * energy * alpha));
                    renderer.SetPropertyBlock(_block);
                } else if (ending == 2) { // cyan projected hexagon
                    // The hexagon shows for any Bulwark, while the shield value is positive, or
                    // during the first 1.5 s of a shield break.
                    renderer.enabled = Kind == Core.ConclaveKind.Bulwark || z.GetFloat("mellarel.beyond.conclave.shield") > 0 ||
                                      (clip == "Shield_Break" && time < 1.5f);
                    _block.Clear(); _block.SetColor("_TintColor", new Color(.12f, .75f, 1, .32f * alpha * energy));
                    _block.SetColor("_Color", new Color(.12f, .75f, 1, .32f * alpha * energy));
                    // Scrolls the hexagon texture offset with clip time.
                    _block.SetVector("_MainTex_ST", new Vector4(1, 1, time * .05f, -time * .08f)); renderer.SetPropertyBlock(_block);
                } else if (ending == 3) renderer.enabled = clip == "Shield_Break";
            }
            // Scout renderers are all hidden above, and its look comes from ConclaveCloak, which
            // must be on the same object.
            if (Kind == Core.ConclaveKind.Scout) GetComponent<ConclaveCloak>().Draw(alpha, energy);
        }
    }
}
