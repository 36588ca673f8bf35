/*
 * Plays combat sounds for an agent on each client by reusing the clips and mixer settings of
 * native sound prefabs. Prepare fills a static cue-to-template table, and Start gives each
 * instance six private voices. Update reads the agent's networked ZDO fields every frame, firing
 * cues when a move's timeline crosses scripted times or when a stored event timestamp changes and
 * is recent. Play copies the chosen template onto the next voice in round-robin order. Cues stay
 * silent until Prepare has resolved them, and Dispose empties the table.
 */
using System.Collections.Generic;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>
    /// Owner-local combat audio drawn from already-installed native cues.
    /// </summary>
    internal sealed class OdinSound : MonoBehaviour
    {
        OdinAgent _agent; public OdinSound() {}
        /// <summary>
        /// A ring of six voices; the seventh cue reuses the first voice and stops its sound.
        /// </summary>
        readonly ZSFX[] _voices = new ZSFX[6];
        /// <summary>
        /// Holds the last-seen timestamp for each of the five impact fields.
        /// </summary>
        readonly long[] _contacts = new long[5];
        /// <summary>
        /// _events is a bitmask of timeline cues already handled in the current sequence, and
        /// _sequence starts at −1 so the first Update always resets it.
        /// </summary>
        int _voice, _events = 0, _sequence = -1;
        /// <summary>
        /// _before is the agent age at the previous Update, and the longs hold the last-seen event
        /// timestamps.
        /// </summary>
        float _before; long _hit, _stagger, _death, _shieldHit, _yield;
        bool _ascensionPlayed, _ready; double _wingAt;
        enum Cue { Charge, Bolt, Crack, Thunder, Shock, Summon, Raven, Wing,
                   Sigrun, Talon, Death, Laugh }
        // Native prefab names tried in order for each cue.
        static readonly string[][] Names = {
            new [] {"sfx_staff_lightning_charge", "sfx_StaffLightning_charge",
                    "sfx_weapons_lightning_enable"},
            new [] {"sfx_staff_lightning_fire", "sfx_StaffLightning_fire",
                    "sfx_weapons_lightning_impact"},
            new [] {"sfx_weapons_lightning_impact"}, new [] {"sfx_thunder"},
            new [] {"sfx_seeker_brute_groundslam_impact"}, new [] {"sfx_eikthyr_spawn"},
            new [] {"sfx_raven_kaw","sfx_crow_idle"}, new [] {"sfx_raven_flap","sfx_vulture_wing_flap"},
            new [] {"sfx_fallenvalkyrie_attack"}, new [] {"sfx_vulture_attack_claw"},
            new [] {"sfx_fallenvalkyrie_death","sfx_vulture_death"}, new [] {"sfx_haldor_laugh"}
        };
        /// <summary>
        /// Static and shared by every instance; a cue with no entry plays nothing.
        /// </summary>
        static readonly Dictionary<Cue, ZSFX> Templates = new Dictionary<Cue, ZSFX>();
        internal static void Prepare()
        {
            // Headless instances have no audio to prepare.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            ZSFX[] loaded = null;
            for (var cue = 0; cue < Names.Length; cue++)
            {
                var key = (Cue)cue;
                // Cues already resolved are skipped, so a repeat call fills only the gaps.
                if (Templates.TryGetValue(key, out var current) && current != null) continue;
                foreach (var name in Names[cue])
                {
                    var prefab = PrefabManager.Instance.GetPrefab(name);
                    if (prefab != null)
                        foreach (var source in prefab.GetComponentsInChildren<ZSFX>(true))
                        {
                            // Play copies both the clip table and AudioSource settings, so
                            // candidates lacking either are ignored.
                            if (source.m_audioClips.Length == 0 || source.GetComponent<AudioSource>() == null) continue;
                            Templates[key] = source; break;
                        }
                    if (Templates.ContainsKey(key)) break;
                    // The fallback searches every loaded ZSFX, including inactive ones, by object
                    // name; the list is fetched once per call and reused for later names.
                    if (loaded == null) loaded = Resources.FindObjectsOfTypeAll<ZSFX>();
                    foreach (var source in loaded)
                    {
                        if (source.gameObject.name != name || source.m_audioClips.Length == 0 ||
                            source.GetComponent<AudioSource>() == null) continue;
                        Templates[key] = source; break;
                    }
                    if (Templates.ContainsKey(key)) break;
                }
            }
        }
        internal static string Status()
        {
            return "Odin native sound cues: " + Templates.Count + "/" +
                Names.Length + ". Audibility/mix needs native review.";
        }
        internal static void Dispose() { Templates.Clear(); }
        void Start()
        {
            _agent = GetComponent<OdinAgent>();
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            { enabled = false; return; }
            for (var index = 0; index < _voices.Length; index++)
            {
                // Each voice is built on an inactive object, so the components are configured
                // before activation runs their Awake.
                var owner = new GameObject("Beyond Odin owned audio voice");
                owner.SetActive(false); var source = owner.AddComponent<AudioSource>();
                source.playOnAwake = false; source.loop = false; source.spatialBlend = 1f;
                // The 70 m maximum distance matches the 4900 squared-distance cutoff in Play.
                source.minDistance = 4f; source.maxDistance = 70f; source.dopplerLevel = 0f;
                source.rolloffMode = AudioRolloffMode.Linear; source.priority = 160;
                var voice = owner.AddComponent<ZSFX>(); voice.m_playOnAwake = false;
                voice.m_maxConcurrentSources = 3; _voices[index] = voice; owner.SetActive(true);
            }
            _wingAt = OdinAgent.Now + 0.4;
        }
        void OnDestroy()
        {
            foreach (var voice in _voices) if (voice != null) Destroy(voice.gameObject);
        }
        void Play(Cue cue, Vector3 point, float volume = 1f, float pitch = 1f)
        {
            var player = Player.m_localPlayer;
            // Skips the cue if the local player is more than 70 m away (70² = 4900), audio is
            // unavailable or the cue is unresolved.
            if (player == null || (player.transform.position - point).sqrMagnitude > 4900f ||
                AudioMan.instance == null || !Templates.TryGetValue(cue, out var source) ||
                source == null) return;
            var voice = _voices[_voice++ % _voices.Length]; voice.Stop();
            voice.transform.position = point;
            var output = voice.GetComponent<AudioSource>();
            var native = source.GetComponent<AudioSource>();
            output.outputAudioMixerGroup = native.outputAudioMixerGroup;
            output.reverbZoneMix = native.reverbZoneMix;
            // Preserve the native clip table, volume and pitch ranges.
            voice.m_audioClips = source.m_audioClips;
            // Each cue gets its own stable hash derived from its name.
            voice.m_hash = ("mellarel.beyond.odin.sound." + cue).GetStableHashCode();
            // Volume scales the template range, clamped to 0–1. Pitch scales it too, clamped to
            // 0.65–1.4: a template range of 0.9–1.1 at pitch .8 becomes 0.72–0.88.
            voice.m_minVol = Mathf.Clamp01(source.m_minVol * volume);
            voice.m_maxVol = Mathf.Clamp01(source.m_maxVol * volume);
            voice.m_minPitch = Mathf.Clamp(source.m_minPitch * pitch, 0.65f, 1.4f);
            voice.m_maxPitch = Mathf.Clamp(source.m_maxPitch * pitch, 0.65f, 1.4f);
            voice.m_distanceReverb = source.m_distanceReverb; voice.Play();
        }
        /// <summary>
        /// The bit is marked handled as soon as the age reaches the time, even when the crossing
        /// test fails, so a cue missed by a late join stays silent for the whole sequence.
        /// </summary>
        bool At(int bit, float at, float age)
        {
            var mask = 1 << bit; if ((_events & mask) != 0 || age < at) return false;
            _events |= mask; return OdinCombatRules.Crossed(_before, age, at);
        }
        void Update()
        {
            if (_agent == null || !_agent.Valid || _agent.AwaitingStorm) return;
            var data = _agent.Data; var now = OdinAgent.Now; var age = _agent.Age;
            // The first Update snapshots the existing timestamps, so events that were already
            // stored do not play on arrival.
            if (!_ready)
            {
                _ready = true;
                _hit = data.GetLong("mellarel.beyond.odin.hit", 0);
                _stagger = data.GetLong("mellarel.beyond.odin.staggerStart", 0);
                _death = data.GetLong("mellarel.beyond.odin.death", 0);
                for (var index = 0; index < _contacts.Length; index++)
                    _contacts[index] = data.GetLong("mellarel.beyond.odin.impactTime" + index, 0);
            }
            var sequence = data.GetInt("mellarel.beyond.odin.sequence", 0);
            // A new yield stamp plays the laugh only if the yield is under 0.4 s old, and the
            // rising cue plays once.
            if (_agent.Yielding)
            {
                var yield = data.GetLong("mellarel.beyond.odin.yield", 0);
                if (yield != _yield)
                {
                    _yield = yield;
                    if (_agent.YieldAge < 0.4f) Play(Cue.Laugh, _agent.TrialOrigin, 1f, .8f);
                }
                if (!_ascensionPlayed && _agent.YieldAge >= _agent.AscendAt)
                {
                    _ascensionPlayed = true;
                    // Never backfill an entire win announcement after a late
                    // cache load; only the just-crossed rising cue remains.
                    if (_agent.YieldAge < _agent.AscendAt + .3f)
                        Play(Cue.Summon, _agent.TrialOrigin, .8f, 1f);
                }
                return;
            }
            if (sequence != _sequence)
            {
                _sequence = sequence; _events = 0;
                // A network delivery can start at age 0: include that origin by
                // crossing from a representable negative time. Reconnects show
                // the same boundary, so never backfill a whole old sequence.
                _before = age <= 0.2f ? -.001f : age;
            }
            var at = _agent.Body.GetCenterPoint(); var move = _agent.Move;
            if (move != OdinMove.Idle)
            {
                // Bit 0 at time 0 is the opening cue of every non-idle move, chosen by actor.
                if (At(0, 0f, age)) Play(_agent.Actor == OdinActor.Odin ? Cue.Charge :
                    (_agent.Actor == OdinActor.Sigrun ? Cue.Raven : Cue.Sigrun), at, .65f);
            }
            // Different moves reuse bits 1–3; they are cleared whenever the sequence number
            // changes.
            if (move == OdinMove.FocusedStrike && At(1, 1.82f, age))
                Play(Cue.Bolt, at, .8f);
            if (move == OdinMove.Scatter)
                for (var index = 0; index < 3; index++)
                    if (At(index + 1, OdinCombatRules.Release(index), age))
                        Play(Cue.Bolt, at, .7f);
            if (move == OdinMove.Storm && At(1, 1.72f, age)) Play(Cue.Shock, _agent.Origin, .9f);
            if (move == OdinMove.Summon)
                for (var index = 0; index < 3; index++)
                    if (_agent.GateActive(index) &&
                        At(index + 1, OdinCombatRules.SummonAt(index), age))
                        Play(Cue.Summon, _agent.SummonPoint(index), .75f);
            if (move == OdinMove.Talon &&
                At(1, _agent.Actor == OdinActor.Sigrun ? 1.7f : 1.85f, age))
                Play(Cue.Talon, at, .7f);
            if (move == OdinMove.Breath)
            {
                if (_agent.Actor == OdinActor.Sigrun)
                {
                    if (At(1, 1.72f, age)) Play(Cue.Wing, at, .8f);
                    if (At(2, 2.35f, age)) Play(Cue.Wing, at, .8f);
                }
                else
                {
                    if (At(1, 1.8f, age)) Play(Cue.Wing, at, 1f);
                    if (At(2, 2.6f, age)) Play(Cue.Wing, at, 1f);
                }
            }
            // Each changed impact stamp is recorded, but it sounds only if it is at most 0.3 s
            // old. Odin adds thunder on focused and scatter impacts.
            for (var index = 0; index < _contacts.Length; index++)
            {
                var contact = data.GetLong("mellarel.beyond.odin.impactTime" + index, 0);
                if (contact == 0 || contact == _contacts[index]) continue; _contacts[index] = contact;
                // Never replay every field at once when entering the range.
                if (now - OdinAgent.Seconds(contact) > 0.3) continue;
                Play(_agent.Actor == OdinActor.Odin ? Cue.Crack : Cue.Talon,
                    _agent.Point("impact" + index), .8f);
                if (_agent.Actor == OdinActor.Odin && move == OdinMove.FocusedStrike)
                    Play(Cue.Thunder, _agent.Point("impact" + index), 1f);
                else if (_agent.Actor == OdinActor.Odin && move == OdinMove.Scatter)
                    Play(Cue.Thunder, _agent.Point("impact" + index), .65f);
            }
            React("hit", ref _hit, _agent.Actor == OdinActor.Sigrun ? Cue.Raven : Cue.Sigrun, at, .45f);
            React("staggerStart", ref _stagger, Cue.Sigrun, at, .65f);
            React("death", ref _death, _agent.Actor == OdinActor.Odin ? Cue.Thunder :
                (_agent.Actor == OdinActor.Sigrun ? Cue.Raven : Cue.Death), at, .9f);
            // A new shield-hit stamp plays only within 0.25 s, at the stored point or else the
            // body centre.
            var shield = data.GetLong("mellarel.beyond.odin.defenses.hit", 0);
            if (shield != 0 && shield != _shieldHit)
            {
                _shieldHit = shield;
                if (now - OdinAgent.Seconds(shield) < .25)
                    Play(Cue.Crack, data.GetVec3("mellarel.beyond.odin.defenses.point", at), .35f);
            }
            // Non-Odin actors that are alive get a wing flap every 0.75 s (Sigrun) or 1.1 s
            // (others). The timer advances even during moves, but the sound plays only while idle.
            if (_agent.Actor != OdinActor.Odin && _agent.DeathAge < 0f && now >= _wingAt)
            {
                _wingAt = now + (_agent.Actor == OdinActor.Sigrun ? 0.75 : 1.1);
                if (move == OdinMove.Idle)
                    Play(Cue.Wing, at, _agent.Actor == OdinActor.Sigrun ? .18f : .4f);
            }
            // Storing this frame's age is what lets At detect the next crossing.
            _before = age;
        }
        /// <summary>
        /// The changed stamp is always recorded, so a 0.5 s-old event is marked seen but stays
        /// silent. Odin voices only deaths here, and Sigrun uses the raven cue for everything
        /// except death.
        /// </summary>
        void React(string field, ref long previous, Cue cue, Vector3 point, float volume)
        {
            var value = _agent.Data.GetLong("mellarel.beyond.odin." + field, 0);
            if (value == 0 || value == previous) return; previous = value;
            if (OdinAgent.Now - OdinAgent.Seconds(value) > 0.3) return;
            if (field != "death" && _agent.Actor == OdinActor.Odin) return;
            Play(_agent.Actor == OdinActor.Sigrun && field != "death"
                ? Cue.Raven : cue, point, volume);
        }
    }
}
