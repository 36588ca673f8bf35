/*
 * Plays client-side sound for a conclave creature by noticing when networked counters and
 * timestamps change. A one-shot plays only when its event is recent according to
 * ConclaveSoundTiming.Fresh. On the first valid frame, after an owner or revision change, or when
 * the clock runs backward, Snapshot adopts the current values as already heard, so old events are
 * not replayed. Attack cues fire when the cast age crosses each timing window's start between two
 * frames. Looping sounds are addressed on ConclaveAudioBus by fixed slot numbers per emitter.
 * Footsteps follow the gait phase published by ConclaveAnimation.
 */
using UnityEngine;
using Core = Beyond.Core;

namespace Beyond.Plugin.World {
    internal sealed class ConclaveAudio : MonoBehaviour {
        const string Key = "mellarel.beyond.conclave.";
        Character _body;
        ZNetView _view;
        ConclaveAnimation _animation;
        Core.ConclaveKind _kind;
        bool _ready;
        /// <summary>
        /// These are the last-seen stamps; a change in any of them is what triggers its cue.
        /// </summary>
        long _owner, _spawn, _death, _stagger, _docked, _heal;
        ushort _revision;
        /// <summary>
        /// _loopAttempts, _fired and _ended are bitmasks indexed by window or shot slot and reset
        /// for each new cast.
        /// </summary>
        int _seq, _skip, _impact, _hurt, _shield, _ring, _loopAttempts, _fired, _ended;
        float _before, _gait;
        float _stepAt, _impactAt;
        double _sample;
        bool _ringAttempt, _hoverAttempt;
        /// <summary>
        /// Precomputed key names per shot slot; slot 2 gives the state key followed by "shot2",
        /// plus suffixes such as "fired", "to" and "contact".
        /// </summary>
        struct ShotKeys {
            internal readonly string State, Fired, From, To, End, Ended, Contact;
            internal ShotKeys(int i) {
                var p = Key + "shot" + i; State = p; Fired = p + "fired"; From = p + "from"; To = p + "to";
                End = p + "end"; Ended = p + "ended"; Contact = p + "contact";
            }
        }
        /// <summary>
        /// There are four slots, so Projectiles expects ConclaveShots.For to return at most four
        /// shots.
        /// </summary>
        static readonly ShotKeys[] Shots = { new(0), new(1), new(2), new(3) };
        /// <summary>
        /// Headless instances disable themselves and never touch the bus.
        /// </summary>
        void Start() { if (ServerPresentation.Headless) { enabled = false; return; }
            _body = GetComponent<Character>(); _view = GetComponent<ZNetView>();
            _kind = GetComponent<ConclaveAgent>().Kind; _animation = GetComponent<ConclaveAnimation>(); }
        /// <summary>
        /// Marks the current cast as skipped so that joining mid-cast stays silent. A ring already
        /// running is treated as announced, and the hover start cue is allowed again.
        /// </summary>
        void Snapshot(ZDO z, double now) {
            _owner = z.GetOwner(); _revision = z.OwnerRevision;
            _seq = z.GetInt(Key + "seq"); _skip = _seq; _impact = z.GetInt(Key + "impactSeq");
            _hurt = z.GetInt(Key + "hurtSeq"); _shield = z.GetInt(Key + "shieldHitSeq");
            _ring = z.GetInt(Key + "ringSeq"); _ringAttempt = true;
            _spawn = z.GetLong(Key + "spawn"); _death = z.GetLong(Key + "death");
            _stagger = z.GetLong(Key + "staggerStart");
            _docked = z.GetLong("mellarel.beyond.conclave.docked"); _gait = _animation.GaitPhase; _sample = now;
            _hoverAttempt = false;
            _heal = z.GetLong("mellarel.beyond.conclave.healStart"); }
        void Update() {
            if (_body == null || !_view.IsValid()) {
                if (_ready) ConclaveAudioBus.Stop(this, true);
                _ready = false; return; }
            var z = _view.GetZDO(); var now = ConclaveAgent.Now;
            // On the first valid frame only the spawn or docking cue can sound, and only if the
            // spawn is fresh.
            if (!_ready) { Snapshot(z, now); _ready = true; if (_spawn > 0 && Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "spawn", now))) Play(_kind == Core.ConclaveKind.Hopper ? Core.ConclaveCue.DockingActivate : Core.ConclaveCue.Spawn, Center, z.GetInt(Key + "seq")); return; }
            if (_owner != z.GetOwner() || _revision != z.OwnerRevision || now < _sample) { ConclaveAudioBus.Stop(this, true); Snapshot(z, now); return; }
            // The frame gap comes from the shared networked clock rather than Time.deltaTime.
            var dt = (float)(now - _sample); _sample = now;
            var seq = z.GetInt(Key + "seq"); var attack = (Core.ConclaveAttack)z.GetInt(Key + "attack");
            var alive = _body.GetHealth() > 0 && !_body.IsDead();
            var death = z.GetLong("mellarel.beyond.conclave.death");
            if (death != _death) { _death = death; ConclaveAudioBus.Stop(this, true); if (death > 0 && Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "death", now))) Play(Core.ConclaveCue.Death, Center, seq); }
            // Once dead, any remaining sound is stopped and no other cue is processed.
            if (!alive) { ConclaveAudioBus.Stop(this, false); return; }
            Incoming(z, now);
            if (_kind == Core.ConclaveKind.Medic && ConclaveAgent.SupportAuthority(z, now)) {
                // The pulse sounds once per new heal stamp; the hum loop on slot 12 runs for as
                // long as support authority holds.
                var healStart = z.GetLong("mellarel.beyond.conclave.healStart"); var first = healStart != _heal && Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "healStart", now)); _heal = healStart;
                if (first) Play(Core.ConclaveCue.GuardianPulse, Center, seq, .5f, 1);
                ConclaveAudioBus.Loop(this, 12, Core.ConclaveCue.EnergyHum, Center, seq, .7f, first); }
            var spawn = z.GetLong("mellarel.beyond.conclave.spawn"); var dock = z.GetLong("mellarel.beyond.conclave.docked");
            var stagger = z.GetLong(Key + "staggerStart");
            if (spawn != _spawn) { _spawn = spawn; _hoverAttempt = false; if (spawn > 0 && Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "spawn", now))) Play(_kind == Core.ConclaveKind.Hopper ? Core.ConclaveCue.DockingActivate : Core.ConclaveCue.Spawn, Center, seq); }
            if (dock != _docked) { _docked = dock; if (dock > 0 && Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "docked", now))) Play(Core.ConclaveCue.DockingLock, Center, seq); }
            if (stagger != _stagger) { _stagger = stagger; if (stagger > 0 && Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "staggerStart", now))) Play(Core.ConclaveCue.ShieldHit, Center, seq, .7f); }
            // Attack audio needs cast authority, no stagger, and no Sapper shield break within the
            // last 3 seconds.
            var castable = attack != Core.ConclaveAttack.None && ConclaveAgent.Authority(z) && !_body.IsStaggering() &&
                (z.GetLong("mellarel.beyond.conclave.shieldBreak") == 0 || ConclaveAgent.Age(z, "shieldBreak", now) >= 3);
            var age = ConclaveAgent.CastAge(z, now);
            // A new cast resets the per-cast state; starting _before just below zero lets a window
            // that starts at 0 be crossed on the first frame.
            if (seq != _seq) { ConclaveAudioBus.StopCast(this); _seq = seq; _before = -.001f; _loopAttempts = 0;
                _fired = _ended = 0; _hoverAttempt = false; }
            // If the frame gap itself is not fresh, the current cast is muted instead of catching
            // up on missed cues.
            if (!Core.ConclaveSoundTiming.Fresh(dt)) { _skip = seq; ConclaveAudioBus.Stop(this, false); }
            if (castable && seq != _skip && age >= 0 && age <= ConclaveArt.For(_kind).Clips[Core.ConclaveRoster.Clip(attack)].Seconds) {
                var windows = Core.ConclaveSoundTiming.For(attack);
                var rate = Core.ConclaveRoster.AttackRate(attack);
                for (var i = 0; i < windows.Length; ++i) {
                    // NovaBarrage cues sound only when the barrier is reported clear.
                    var w = windows[i]; var playerAim = attack != Core.ConclaveAttack.NovaBarrage || z.GetBool("mellarel.beyond.conclave.barrierClear");
                    var point = w.Target ? z.GetVec3("mellarel.beyond.conclave.target", Center) + Vector3.up * .5f : Center;
                    if (w.Loop) {
                        if (age >= w.Start && age < w.End && playerAim) {
                            // The loop's start flag is raised only on the frame the window start
                            // is first crossed; the bit is set even without a crossing, so a late
                            // join never flags it.
                            var crossed = (_loopAttempts & (1 << i)) == 0 && Core.ConclaveSoundTiming.Cross(_before, age, w.Start, rate);
                            _loopAttempts |= 1 << i;
                            // Fades in over 0.06 × rate and out over 0.1 × rate; with rate 1 and a
                            // window of 0.5–1.5 s, age 0.53 gives a gain of 0.5.
                            var gain = Mathf.Min(1, Mathf.Min((age - w.Start) / (.06f * rate), (w.End - age) / (.1f * rate)));
                            if (w.Cue == Core.ConclaveCue.FlameContact) gain *= Mathf.Lerp(.35f, 1, Mathf.InverseLerp(w.Start, w.End, age));
                            ConclaveAudioBus.Loop(this, 1 + i, w.Cue, point, seq + i, Mathf.Clamp01(gain), crossed);
                        }
                        continue; }
                    // Non-looping windows fire once when crossed; ExplodeSelf plays at 2.5× pitch.
                    if (playerAim && Core.ConclaveSoundTiming.Cross(_before, age, w.Start, rate)) Play(w.Cue, point, seq + i, 1, attack == Core.ConclaveAttack.ExplodeSelf ? 2.5f : 1);
                }
                Projectiles(z, attack, now, seq); }
            _before = age;
            var impact = z.GetInt(Key + "impactSeq");
            // A generic impact sounds only for attacks without projectile shots, which voice their
            // own hits, and at most once every 0.08 s.
            if (impact != _impact) { _impact = impact; if (ConclaveShots.For((Core.ConclaveAttack)z.GetInt(Key + "impactAttack")).Length == 0 &&
                ConclaveAgent.Authority(z) && Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "impactTime", now)) &&
                Time.unscaledTime - _impactAt >= .08f) { _impactAt = Time.unscaledTime; Play((_kind == Core.ConclaveKind.Warden || _kind == Core.ConclaveKind.Scout) ? Core.ConclaveCue.Impact : Core.ConclaveCue.DroneBlast, z.GetVec3(Key + "impact", Center), impact, .8f); } }
            var ring = z.GetInt(Key + "ringSeq"); if (ring != _ring) { _ring = ring; _ringAttempt = false; }
            var rageRelative = ConclaveAgent.Age(z, "ringStart", now);
            // The rage aura lasts 2.8 s from ringStart, fading in over 0.06 s and out over the
            // final 0.15 s.
            if (ConclaveAgent.RingAuthority(z) && rageRelative >= 0 && rageRelative < 2.8f) {
                var first = !_ringAttempt && Core.ConclaveSoundTiming.Fresh(rageRelative); _ringAttempt = true;
                if (first) Play(Core.ConclaveCue.LifestealRage, z.GetVec3("mellarel.beyond.conclave.ringOrigin", Center), ring);
                var gain = Mathf.Min(1, Mathf.Min(rageRelative / .06f, (2.8f - rageRelative) / .15f));
                ConclaveAudioBus.Loop(this, 10, Core.ConclaveCue.RageAura, z.GetVec3("mellarel.beyond.conclave.ringOrigin", Center), ring, Mathf.Clamp01(gain), first); }
            Movement(z, castable, now);
        }
        Vector3 Center => _body.GetCenterPoint();
        /// <summary>
        /// The seed is offset by kind × 397 so different kinds vary apart; Firefly and Cleaver
        /// sound lower and Hopper higher.
        /// </summary>
        void Play(Core.ConclaveCue cue, Vector3 point, int seed, float gain = 1, float pitch = 1) =>
            ConclaveAudioBus.Play(this, cue, point, seed + (int)_kind * 397, gain,
                pitch * ((_kind == Core.ConclaveKind.Firefly || _kind == Core.ConclaveKind.Cleaver) ? 0.8f :
                         _kind == Core.ConclaveKind.Hopper ? 1.2f : 1));
        /// <summary>
        /// For each shot slot of the cast, plays the fire cue once and then an energy hum at the
        /// projectile's position while state is 1. When state is 2 with contact, plays one impact.
        /// Stamps are ticks, converted at 1e7 per second to compare with the clock. Slots fired
        /// before this cast's start are ignored.
        /// </summary>
        void Projectiles(ZDO z, Core.ConclaveAttack attack, double now, int seq) {
            var shots = ConclaveShots.For(attack); var melee = attack is Core.ConclaveAttack.Cleave or Core.ConclaveAttack.Harvest or Core.ConclaveAttack.DockingHarvest;
            for (var i = 0; i < shots.Length; ++i) {
                var key = Shots[i]; var bit = 1 << i; var fired = z.GetLong(key.Fired); var state = z.GetInt(key.State);
                if (fired <= 0 || fired < z.GetLong(Key + "start") || state == 0) continue;
                var firstThisCast = (_fired & bit) == 0 && Core.ConclaveSoundTiming.Fresh((float)(now - fired / 1e7));
                if (fired > 0 && (_fired & bit) == 0) { _fired |= bit; if (Core.ConclaveSoundTiming.Fresh((float)(now - fired / 1e7))) Play(melee ? Core.ConclaveCue.MeleeCut : Core.ConclaveCue.Fire,
                    z.GetVec3(key.From, Center), seq + i, shots.Length > 1 ? .8f : 1); }
                // Flight progress is the cast age past the shot's release, divided by its flight
                // time.
                if (state == 1) { var shot = shots[i]; var t = (ConclaveAgent.CastAge(z, now) - shot.Release) / shot.Flight;
                    var point = ConclaveShots.Projectile(z.GetVec3(key.From, Center), z.GetVec3(key.To, Center), t, attack == Core.ConclaveAttack.DockingHarvest);
                    // One reusable loop emitter per shot does not recreate an AudioSource per frame.
                    ConclaveAudioBus.Loop(this, 20 + i, Core.ConclaveCue.EnergyHum, point, seq + i, .28f, firstThisCast); }
                var ended = z.GetLong(key.Ended); if (state == 2 && ended >= fired && (_ended & bit) == 0 && z.GetBool(key.Contact)) {
                    _ended |= bit;
                    if (Core.ConclaveSoundTiming.Fresh((float)(now - ended / 1e7))) { var p = z.GetVec3(key.End, Center);
                    // A docking harvest that ends within 0.75 m of its target, since 0.5625 is
                    // 0.75 squared, uses the docking impact.
                    var cue = attack == Core.ConclaveAttack.DockingHarvest && (p - z.GetVec3(key.To, p)).sqrMagnitude < .5625f
                        ? Core.ConclaveCue.DockingImpact : melee ? Core.ConclaveCue.MeleeImpact : Core.ConclaveCue.DroneBlast;
                    Play(cue, p, seq + i, shots.Length > 1 ? .8f : 1); }
                }
            }
        }
        /// <summary>
        /// Shield hits become a break cue once the shield is at zero or below; hurt hits play a
        /// quieter impact.
        /// </summary>
        void Incoming(ZDO z, double now) { var shield = z.GetInt(Key + "shieldHitSeq"); var hurt = z.GetInt(Key + "hurtSeq");
            if (shield != _shield) { _shield = shield; if (Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "shieldHitTime", now))) Play(z.GetFloat("mellarel.beyond.conclave.shield") <= 0 ? Core.ConclaveCue.ShieldBreak : Core.ConclaveCue.ShieldHit,
                z.GetVec3("mellarel.beyond.conclave.shieldHitPoint", Center), shield); }
            if (hurt != _hurt) { _hurt = hurt; if (Core.ConclaveSoundTiming.Fresh(ConclaveAgent.Age(z, "hurtTime", now))) Play(Core.ConclaveCue.Impact, Center, hurt, .65f); } }
        void Movement(ZDO z, bool casting, double now) {
            var def = Core.ConclaveRoster.For(_kind); var gait = _animation.GaitPhase;
            var v = _body.GetVelocity(); float speed = v.magnitude;
            var unavailable = z.GetLong("mellarel.beyond.conclave.spawn") > 0 && ConclaveAgent.Age(z, "spawn", now) < ConclaveArt.For(_kind).Clips[ConclaveAgent.SpawnClip(_kind)].Seconds;
            var locomotionOwned = !casting && !unavailable && speed > .4f && z.GetInt("mellarel.beyond.conclave.childPhase") != 4 && !_body.IsStaggering();
            // Flyers and the Sapper only hover, on slot 11, while moving under their own control;
            // the start flag is raised again after any pause.
            if (def.Flying || _kind == Core.ConclaveKind.Sapper) { if (locomotionOwned) { ConclaveAudioBus.Loop(this, 11, Core.ConclaveCue.ConclaveHover, Center, (int)_kind,
                        _kind == Core.ConclaveKind.Firefly ? 1f : 0.6f, !_hoverAttempt);
                    _hoverAttempt = true; } else _hoverAttempt = false; return; }
            var stepsPerCycle = _kind == Core.ConclaveKind.Crawler || _kind == Core.ConclaveKind.Bulwark || _kind == Core.ConclaveKind.Cleaver ? 4 : 2;
            // Once per stance contact, never once per presentation frame.
            var crossed = gait < _gait || ((int)(gait * stepsPerCycle) != (int)(_gait * stepsPerCycle)); _gait = gait;
            // Steps are also limited to one per 0.18 s and require solid ground within 1 m of a
            // point 0.4 m above the feet.
            if (locomotionOwned && crossed && Time.unscaledTime - _stepAt > .18f &&
                Physics.Raycast(transform.position + Vector3.up * .4f, Vector3.down, 1, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) {
                _stepAt = Time.unscaledTime;
                Play(_kind == Core.ConclaveKind.Bulwark || _kind == Core.ConclaveKind.Cleaver ? Core.ConclaveCue.HeavyStep : Core.ConclaveCue.FastStep,
                    transform.position, (int)(gait * stepsPerCycle) + _seq, _kind == Core.ConclaveKind.Scout ? 0.3f : 1); }
        }
        /// <summary>
        /// Re-enabling forces a fresh snapshot, so nothing missed while disabled is replayed.
        /// </summary>
        void OnEnable() => _ready = false; void OnDisable() { ConclaveAudioBus.Stop(this, true); _ready = false; }
    }
}
