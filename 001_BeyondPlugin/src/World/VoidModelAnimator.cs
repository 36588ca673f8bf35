/*
 * Animates a void creature's rig in code each frame from timing values stored on its ZDO. Start
 * matches the blueprint's bone names to transforms under the rig and records their rest pose.
 * LateUpdate then resets every bone to rest and builds a target pose in layers: locomotion gait, a
 * Boss arm hold, and then either a stagger pose or an attack pose. That target is blended toward
 * the previous frame's smoothed pose. Because Rotate replaces a bone's rotation, a later layer
 * overrides an earlier one for the same bone. Death, attack and stagger timings come from ZDO tick
 * values, and a throttled step drives rune glow and an attached light.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class VoidModelAnimator : MonoBehaviour
{
    /// <summary>
    /// Picks the gait, pose set, speed scale and glow color. It must be set before Start runs,
    /// because Start builds the blueprint from it.
    /// </summary>
    public VoidKind Kind;
    /// <summary>
    /// Only blueprint bones actually found under the rig are here. Rotate skips absent names, but
    /// direct indexer lookups such as "body", "core" and the Hunter feet throw if the bone is
    /// missing.
    /// </summary>
    private readonly Dictionary<string, Transform> _bones = new();
    /// <summary>
    /// Rest local positions. They are restored every frame before any offsets are added, so the +=
    /// offsets below never accumulate across frames.
    /// </summary>
    private readonly Dictionary<string, Vector3> _positions = new();
    /// <summary>
    /// Even indices are left legs and indices 0 and 1 are the front row. HunterLower and HunterFeet
    /// use the same order, so index i addresses one leg chain across all three arrays.
    /// </summary>
    private static readonly string[] HunterLegs = { "frontL", "frontR", "rearL", "rearR" };
    private static readonly string[] HunterLower = { "frontLlower", "frontRlower", "rearLlower", "rearRlower" };
    private static readonly string[] HunterFeet = { "frontLfoot", "frontRfoot", "rearLfoot", "rearRfoot" };
    private Character _body;
    private ZNetView _view;
    private Transform _rig;
    private Light _light;
    private Renderer[] _runes = Array.Empty<Renderer>();
    /// <summary>
    /// _stride is the gait phase in radians, kept in [0, 2π). _nextGlow is the Time.time of the
    /// next glow refresh. _moving is a smoothed 0..1 movement factor.
    /// </summary>
    private float _stride, _nextGlow, _moving;
    /// <summary>
    /// Reused on every refresh, so the rune renderers get an emission override without their
    /// materials being modified.
    /// </summary>
    private MaterialPropertyBlock _glow;
    /// <summary>
    /// The previous frame's smoothed pose, used as the blend source. Together with
    /// _smoothedPositions it is the only pose state that persists between frames.
    /// </summary>
    private readonly Dictionary<string, Quaternion> _rotations = new();
    private readonly Dictionary<string, Vector3> _smoothedPositions = new();

    private void Start()
    {
        _body = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
        // Bones, the light and the rune renderers are all searched only beneath this child.
        _rig = transform.Find("BeyondVoidRig");
        var bones = VoidModelBlueprint.Create(Kind).Bones;
        // For each blueprint bone, the first transform with that name is taken, inactive ones
        // included. Names missing from the rig are skipped. Add throws on a repeated name, so
        // blueprint bone names must be unique.
        foreach (var bone in bones)
            foreach (var transform in _rig.GetComponentsInChildren<Transform>(true))
                if (transform.name == bone.Name)
                {
                    _bones.Add(bone.Name, transform);
                    _positions.Add(bone.Name, transform.localPosition);
                    break;
                }
        _light = _rig.GetComponentInChildren<Light>();
        _glow = new MaterialPropertyBlock();
        // Seeds the smoothing state with the starting pose, so the first blend starts from the rig
        // as built rather than from zero vectors.
        foreach (var bone in _bones)
        {
            _rotations[bone.Key] = bone.Value.localRotation;
            _smoothedPositions[bone.Key] = bone.Value.localPosition;
        }
        var emissive = new List<Renderer>();
        // Only active renderers whose GameObject is named "Stone2" receive the glow, because the
        // search here does not include inactive objects.
        foreach (var renderer in _rig.GetComponentsInChildren<Renderer>()) if (renderer.gameObject.name == "Stone2") emissive.Add(renderer);
        _runes = emissive.ToArray();
    }

    /// <summary>
    /// Sets an absolute local rotation in Euler degrees, measured from identity because LateUpdate
    /// resets rotations first. Missing bones are ignored, which lets the shared pose code run on
    /// kinds with different bone sets.
    /// </summary>
    private void Rotate(string name, float x = 0f, float y = 0f, float z = 0f)
    {
        if (_bones.TryGetValue(name, out var bone)) bone.localRotation = Quaternion.Euler(x, y, z);
    }

    /// <summary>
    /// Runs in LateUpdate so the procedural pose overwrites anything the animation system wrote to
    /// these bones earlier in the frame.
    /// </summary>
    private void LateUpdate()
    {
        if (_view == null || !_view.IsValid() || _rig == null) return;
        foreach (var bone in _bones)
        {
            // Every pass below writes relative to this baseline of identity rotation and rest
            // position.
            bone.Value.localRotation = Quaternion.identity;
            bone.Value.localPosition = _positions[bone.Key];
        }
        var zdo = _view.GetZDO();
        var now = VoidCreatureAgent.Now;
        // Stored as ticks of 100 ns, so dividing by 10^7 gives seconds. A missing key reads 0,
        // which means the creature is not dying.
        var deathStart = zdo.GetLong("mellarel.beyond.void.death", 0L) / 10_000_000d;
        if (deathStart > 0d)
        {
            // For example, 0.6 s after death t is 0.5: a Boss sinks 0.8, a Hunter rolls 40°, and
            // the scale is 0.9. From 1.2 s on, t stays at 1. The early return skips smoothing and
            // glow, so the death pose is applied directly.
            var t = Mathf.Clamp01((float)(now - deathStart) / 1.2f);
            _rig.localPosition = Vector3.down * t * (Kind == VoidKind.Boss ? 1.6f : 0.6f);
            _rig.localRotation = Quaternion.Euler(Kind == VoidKind.Hunter ? 0f : 35f * t, 0f, Kind == VoidKind.Hunter ? 80f * t : 0f);
            _rig.localScale = Vector3.one * (1f - t * 0.2f);
            return;
        }
        var velocity = _body.GetVelocity();
        // Only horizontal speed feeds the gait, so falling or rising does not make the legs walk.
        velocity.y = 0f;
        var speed = velocity.magnitude;
        // Speed is normalized by a per-kind reference speed and approached exponentially at rate
        // 7/s, which is frame-rate independent. For example, a Hunter at 2.5 m/s targets 0.5, and
        // at 60 fps each frame closes about 11% of the remaining gap.
        _moving = Mathf.Lerp(_moving, Mathf.Clamp01(speed / (Kind == VoidKind.Hunter ? 5f : Kind == VoidKind.Boss ? .9f : 2.5f)), 1f - Mathf.Exp(-Time.deltaTime * 7f));
        var moving = _moving;
        // The Herald's phase advances at 4.5 rad/s scaled by movement, but never below 10%, so its
        // hover keeps cycling at rest. Other kinds step by VoidLocomotion.PhaseStep with a
        // per-kind parameter. The modulo keeps the phase within one cycle.
        _stride = (_stride + (Kind == VoidKind.Herald ? Time.deltaTime * 4.5f * Mathf.Max(.1f, moving) : VoidLocomotion.PhaseStep(speed, Time.deltaTime, Kind == VoidKind.Hunter ? 2.6f : 3.2f))) % (Mathf.PI * 2f);
        var step = Mathf.Sin(_stride);
        // An idle breathing wave at 1.8 rad/s on the shared clock, independent of movement.
        var slow = Mathf.Sin((float)now * 1.8f);
        // Every rig needs a "body" bone here. The Herald bobs ±9 cm with the slow wave. Other
        // kinds rise up to 4.5 cm twice per stride, because of the absolute value, scaled by
        // movement.
        _bones["body"].localPosition += Vector3.up * (Kind == VoidKind.Herald ? .09f * slow : Mathf.Abs(step) * .045f * moving);
        if (Kind == VoidKind.Hunter)
        {
            HunterGait((float)now, moving);
        }
        else
        {
        // A biped gait for non-Hunter kinds. Paired limbs take opposite signs of step, so they
        // swing in counterphase. Each shin bends only on its own half of the cycle through Max(0,
        // …).
        Rotate("armL", -step * 18f * moving, 0f, -5f - slow * 2f);
        Rotate("armR", step * 18f * moving, 0f, 5f + slow * 2f);
        Rotate("legL", step * 26f * moving);
        Rotate("legR", -step * 26f * moving);
        Rotate("shinL", Mathf.Max(0f, -step) * 24f * moving);
        Rotate("shinR", Mathf.Max(0f, step) * 24f * moving);
        // The core spins continuously at 25° per second of clock time.
        Rotate("core", 0f, (float)now * 25f, 15f);
        Rotate("head", slow * 2f);
        Rotate("body", step * 1.8f * moving, 0f, step * 2.5f * moving);
        Rotate("chest", -step * 2f * moving, -step * 4f * moving, slow * 1.5f);
        Rotate("foreL", -12f - slow * 3f - step * 5f * moving);
        Rotate("foreR", -12f - slow * 3f + step * 5f * moving);
        Rotate("footL", -step * 12f * moving);
        Rotate("footR", step * 12f * moving);
        Rotate("veilL", Mathf.Sin((float)now * 2.2f - .6f) * 9f, 0f, -5f - slow * 3f);
        Rotate("veilR", Mathf.Sin((float)now * 2.2f + .6f) * 9f, 0f, 5f + slow * 3f);
        // An extra 2.5 cm breathing bob on top of the stride bob above, so the Herald receives
        // both.
        _bones["body"].localPosition += Vector3.up * slow * 0.025f;
        }
        var attack = (VoidAttack)zdo.GetInt("mellarel.beyond.void.attack", 0);
        if (Kind == VoidKind.Boss)
        {
            // Overwrites the gait's arm rotations, so the Boss walks with its arms held. Any
            // attack or stagger pose applied afterwards overrides this again.
            Rotate("armR", -12f + step * 10f * moving, 0, 10f + slow * 2f);
            Rotate("foreR", -30f - step * 6f * moving);
            Rotate("handR", 12f + slow * 2f, -10f, 8f);
            Rotate("armL", -12f - step * 10f * moving, 0, -10f);
            Rotate("foreL", -35f);
        }
        // Seconds since the stored attack start. It is negative if the start lies ahead of the
        // clock, which keeps the attack pose below from running.
        var age = now - zdo.GetLong("mellarel.beyond.void.start", 0L) / 10_000_000d;
        // Ramps from 0 to 1 over the windup through SmoothStep, which clamps, and stays 1
        // afterwards. The windup is floored at 0.1 s so the division stays finite. For example,
        // windup 0.8 and age 0.4 give t 0.5 and charge 0.5.
        var charge = attack == VoidAttack.None ? 0f : Mathf.SmoothStep(0f, 1f, (float)age / Mathf.Max(.1f, VoidCreatureRules.Windup(attack)));
        // Stagger takes priority over any attack pose. Zeroing charge also drops the glow and
        // light back to their base levels.
        if (_body.IsStaggering())
        {
            charge = 0f;
            StaggerPose(zdo, now);
        }
        else if (attack != VoidAttack.None && age >= 0 && age < VoidCreatureRules.Duration(attack)) Pose(attack, (float)age, charge);
        // During the active strike window of Claw or Sweep the blend rate rises from 20 to 34. At
        // 60 fps that is about 0.28 versus 0.43 of the gap closed per frame, so the swing lands
        // sharper.
        var smooth = attack is VoidAttack.Claw or VoidAttack.Sweep && age >= VoidCreatureRules.Windup(attack) && age < VoidCreatureRules.Windup(attack) + VoidCreatureRules.Active(attack);
        var blend = 1f - Mathf.Exp(-Time.deltaTime * (smooth ? 34f : 20f));
        foreach (var bone in _bones)
        {
            // The bone currently holds this frame's target pose. The blended result is written
            // back to the bone and stored as next frame's source.
            var rotation = Quaternion.Slerp(_rotations[bone.Key], bone.Value.localRotation, blend);
            var position = Vector3.Lerp(_smoothedPositions[bone.Key], bone.Value.localPosition, blend);
            bone.Value.localRotation = rotation;
            bone.Value.localPosition = position;
            _rotations[bone.Key] = rotation;
            _smoothedPositions[bone.Key] = position;
        }
        // Glow and light refresh at most every 0.08 s. This early return also skips the light
        // update.
        if (Time.time < _nextGlow) return;
        _nextGlow = Time.time + 0.08f;
        // With charge in 0..1 and the slow wave in ±1, the pulse ranges from 0.98 to 3.02.
        var pulse = 1.1f + charge * 1.8f + slow * 0.12f;
        _glow.SetColor("_EmissionColor", (Kind == VoidKind.Boss ? new Color(.8f, .01f, 1f) : new Color(.55f, .12f, 1f)) * pulse);
        foreach (var rune in _runes) rune.SetPropertyBlock(_glow);
        if (_light == null) return;
        _light.intensity = 0.4f + charge * 0.9f;
        // The light is enabled only within 35 m of the local player, compared squared. With no
        // local player the difference is zero, so the light stays on.
        _light.enabled = (transform.position - (Player.m_localPlayer == null ? transform.position : Player.m_localPlayer.transform.position)).sqrMagnitude < 35f * 35f;
    }

    /// <summary>
    /// Builds the stagger target pose. Every offset is scaled by VoidStaggerRules.Strength,
    /// computed from elapsed time and the kind's duration.
    /// </summary>
    private void StaggerPose(ZDO zdo, double now)
    {
        var duration = VoidStaggerRules.Duration(Kind);
        var ends = zdo.GetLong("mellarel.beyond.void.stagger", 0L) / 10_000_000d;
        var staggerStart = zdo.GetLong("mellarel.beyond.void.staggerStart", 0L) / 10_000_000d;
        // When no start was stored, the start is derived as the end time minus the kind's stagger
        // duration.
        if (staggerStart <= 0d) staggerStart = ends - duration;
        var age = Mathf.Max(0f, (float)(now - staggerStart));
        var strength = VoidStaggerRules.Strength(age, duration);
        // Converts the stored hit direction into local space. The default, the creature's own
        // backward direction, has local x 0, so it adds no sideways lean.
        var local = transform.InverseTransformDirection(zdo.GetVec3("mellarel.beyond.void.staggerDirection", -transform.forward));
        // Only the sideways component drives the mirrored lean and twist, limited to ±1.
        var direction = Mathf.Clamp(local.x, -1f, 1f);
        // A decaying shake at 34 rad/s, about 5.4 Hz. After 0.1 s its amplitude falls to e^-0.9 ≈
        // 0.41 of strength. It adds jitter to the body roll.
        var shock = Mathf.Sin(age * 34f) * Mathf.Exp(-age * 9f) * strength;
        // Boss and Hunter have dedicated recoil poses, and every other kind uses the default
        // branch.
        switch (Kind)
        {
            case VoidKind.Boss:
                Rotate("body", -9f * strength, direction * 5f * strength, direction * 6f * strength + shock * 2f);
                Rotate("chest", -18f * strength, -direction * 11f * strength, shock * 2f);
                Rotate("head", 20f * strength, -direction * 9f * strength);
                Rotate("armR", -42f * strength, 15f * strength, 22f * strength);
                Rotate("foreR", -48f * strength);
                Rotate("armL", -65f * strength, -15f * strength, -28f * strength);
                Rotate("foreL", -65f * strength);
                Rotate("legL", -16f * strength, 0f, -3f * strength);
                Rotate("legR", -12f * strength, 0f, 4f * strength);
                Rotate("shinL", 28f * strength);
                Rotate("shinR", 23f * strength);
                Rotate("footL", -9f * strength);
                Rotate("footR", -7f * strength);
                // The body drops and is pushed along the full local hit vector, not just its
                // sideways part.
                _bones["body"].localPosition += Vector3.down * (0.16f * strength) + local * (0.10f * strength);
                break;
            case VoidKind.Hunter:
                Rotate("body", 12f * strength, direction * 8f * strength, direction * 10f * strength + shock * 3f);
                Rotate("thorax", -18f * strength, -direction * 12f * strength);
                Rotate("abdomen", 8f * strength, direction * 6f * strength);
                Rotate("head", -8f * strength);
                Rotate("neckL", -24f * strength, -13f * strength, -6f * strength);
                Rotate("neckR", -18f * strength, 15f * strength, 7f * strength);
                Rotate("headL", 16f * strength, 0f, shock * 4f);
                Rotate("headR", 22f * strength, 0f, -shock * 4f);
                Rotate("jawL", 15f * strength);
                Rotate("jawR", 10f * strength);
                Rotate("sickleL", -38f * strength, -15f * strength, -22f * strength);
                Rotate("sickleR", -32f * strength, 15f * strength, 22f * strength);
                Rotate("hookL", -35f * strength);
                Rotate("hookR", -42f * strength);
                // Front legs pitch -22° and rear legs 15°, with the roll splayed outward by side.
                // The knees and feet fold accordingly.
                for (var i = 0; i < 4; i++)
                {
                    var side = i % 2 == 0 ? -1f : 1f;
                    Rotate(HunterLegs[i], (i < 2 ? -22f : 15f) * strength, 0f, side * 9f * strength);
                    Rotate(HunterLower[i], (i < 2 ? 35f : 18f) * strength);
                    Rotate(HunterFeet[i], -12f * strength);
                }
                Rotate("tail", -20f * strength, -direction * 12f * strength);
                Rotate("tailtip", 15f * strength, -direction * 20f * strength);
                _bones["body"].localPosition += Vector3.down * (0.12f * strength) + local * (0.09f * strength);
                break;
            default:
                Rotate("body", -12f * strength, direction * 10f * strength, direction * 10f * strength + shock * 3f);
                Rotate("chest", 24f * strength, -direction * 15f * strength);
                Rotate("head", -28f * strength, direction * 8f * strength);
                Rotate("armL", -52f * strength, -22f * strength, -28f * strength);
                Rotate("armR", -48f * strength, 22f * strength, 28f * strength);
                Rotate("foreL", -75f * strength);
                Rotate("foreR", -65f * strength);
                Rotate("veilL", -22f * strength, 0f, -18f * strength);
                Rotate("veilR", 16f * strength, 0f, 22f * strength);
                // The core keeps spinning at 70° per second during the stagger.
                Rotate("core", 0f, age * 70f, 20f * strength);
                _bones["body"].localPosition += Vector3.down * (0.17f * strength) + local * (0.15f * strength);
                break;
        }
    }

    /// <summary>
    /// A trot. The phase offsets are frontL 0, frontR π, rearL π and rearR 2π (the same as 0), so
    /// the diagonal pairs frontL/rearR and frontR/rearL move together.
    /// </summary>
    private void HunterGait(float now, float moving)
    {
        for (var i = 0; i < 4; i++)
        {
            var side = i % 2 == 0 ? -1f : 1f;
            var row = i / 2;
            var name = HunterLegs[i];
            var phase = _stride + (side < 0 ? 0f : Mathf.PI) + (row == 0 ? 0f : Mathf.PI);
            var lift = Mathf.Sin(phase);
            // Swing is nonzero only on the half-cycle where the cosine is positive. The 1.5 power
            // sharpens its peak, and it is scaled by movement, so it is 0 at rest.
            var swing = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(phase)), 1.5f) * moving;
            Rotate(name, lift * 30f * moving, side * lift * 5f * moving, side * (3f + swing * 5f));
            // The lower leg rests at -8° and bends up to 40° at full swing, with a small lagging
            // wobble.
            Rotate(HunterLower[i], -8f + swing * 48f + Mathf.Sin(phase - .5f) * 6f * moving);
            Rotate(HunterFeet[i], -lift * 18f * moving - swing * 12f, side * lift * 3f * moving);
            // Lifts each foot up to 7.5 cm during its swing, so all four foot bones must exist.
            _bones[HunterFeet[i]].localPosition += Vector3.up * (swing * 0.075f);
        }
        var step = Mathf.Sin(_stride);
        Rotate("body", Mathf.Sin(_stride * 2f) * 2f * moving, Mathf.Sin(_stride) * 3f * moving, Mathf.Sin(_stride) * 3f * moving);
        // The thorax and abdomen lag the stride by 0.4 and 0.9 rad, so the sway ripples backward
        // along the body.
        Rotate("thorax", Mathf.Sin(_stride - .4f) * 3f * moving, Mathf.Sin(_stride - .4f) * -5f * moving);
        Rotate("abdomen", 0f, Mathf.Sin(_stride - .9f) * 5f * moving);
        _bones["body"].localPosition += new Vector3(step * 0.035f * moving, Mathf.Sin(now * 2f) * 0.025f, 0f);
        // The tail, necks, heads, hooks and jaws run partly or wholly on the clock, so they keep
        // moving while the Hunter stands still.
        Rotate("tail", Mathf.Sin(now * 1.6f) * 4f, Mathf.Sin(_stride - 1f) * 10f * moving + Mathf.Sin(now * 1.4f) * 8f);
        Rotate("tailtip", Mathf.Sin(now * 1.6f - 1f) * 6f, Mathf.Sin(_stride - 1.7f) * 15f * moving + Mathf.Sin(now * 1.4f - 1f) * 12f);
        Rotate("sickleL", -12f - Mathf.Sin(_stride - .7f) * 8f * moving, 0f, -12f);
        Rotate("sickleR", -12f + Mathf.Sin(_stride - .7f) * 8f * moving, 0f, 12f);
        Rotate("hookL", Mathf.Sin(now * 2f - .6f) * 6f);
        Rotate("hookR", Mathf.Sin(now * 2f + .6f) * 6f);
        Rotate("neckL", Mathf.Sin(now * 1.5f) * 6f, Mathf.Sin(now * .9f) * 12f - 6f);
        Rotate("neckR", Mathf.Sin(now * 1.5f + 1f) * 6f, Mathf.Sin(now * .9f + 1f) * 12f + 6f);
        Rotate("headL", Mathf.Sin(now * 1.5f - .6f) * 4f, -Mathf.Sin(now * .9f - .5f) * 4f);
        Rotate("headR", Mathf.Sin(now * 1.5f + .4f) * 4f, -Mathf.Sin(now * .9f + .5f) * 4f);
        Rotate("jawL", 3f + Mathf.Sin(now * 2f) * 2f);
        Rotate("jawR", 3f + Mathf.Sin(now * 2f + 1f) * 2f);
    }

    /// <summary>
    /// Timeline: charge rises over the windup, impact goes 0→1 across the active window (floored at
    /// 0.1 s), and recovery goes 0→1 after it. Weight fades the pose out and hit is impact
    /// smoothed. For example, with windup 0.5, active 0.2, recovery 0.4: at age 0.6 hit is 0.5 and
    /// weight is 1; at age 0.9 weight is 0.5.
    /// </summary>
    private void Pose(VoidAttack attack, float age, float charge)
    {
        var windup = VoidCreatureRules.Windup(attack);
        var active = VoidCreatureRules.Active(attack);
        var impact = Mathf.Clamp01((age - windup) / Mathf.Max(.1f, active));
        var recovery = Mathf.Clamp01((age - windup - active) / VoidCreatureRules.Recovery(attack));
        var weight = 1f - Mathf.SmoothStep(0f, 1f, recovery);
        var hit = Mathf.SmoothStep(0f, 1f, impact);
        // The Boss has its own per-attack poses.
        if (Kind == VoidKind.Boss)
        {
            BossPose(attack, age, charge, hit, weight);
            return;
        }
        if (Kind == VoidKind.Herald)
        {
            // The wound-up amount, which fades away during recovery.
            var pull = charge * weight;
            if (attack == VoidAttack.SoulPulse)
            {
                // Each Lerp starts at the charged pose and crosses to the strike pose as hit
                // rises. For example, with charge 1 and hit 0.5, the arms sit at Lerp(-65, -100,
                // 0.5) = -82.5°.
                Rotate("chest", (Mathf.Lerp(-12f * charge, 20f, hit)) * weight, 0f, Mathf.Sin(age * 4f) * 3f * pull);
                Rotate("armL", Mathf.Lerp(-65f * charge, -100f, hit) * weight, -25f * pull, -28f * pull);
                Rotate("armR", Mathf.Lerp(-65f * charge, -100f, hit) * weight, 25f * pull, 28f * pull);
                Rotate("foreL", Mathf.Lerp(-90f * charge, -15f, hit) * weight);
                Rotate("foreR", Mathf.Lerp(-90f * charge, -15f, hit) * weight);
                Rotate("head", -12f * pull);
                Rotate("core", 0f, age * 130f, Mathf.Sin(age * 5f) * 15f);
            }
            else
            {
                // Any Herald attack other than SoulPulse: the arms come from overhead down to 25°
                // and the body drops up to 18 cm.
                Rotate("chest", 28f * pull);
                Rotate("head", -18f * pull);
                Rotate("armL", Mathf.Lerp(-125f * charge, 25f, hit) * weight, 0f, -48f * pull);
                Rotate("armR", Mathf.Lerp(-125f * charge, 25f, hit) * weight, 0f, 48f * pull);
                Rotate("foreL", -25f * pull);
                Rotate("foreR", -25f * pull);
                _bones["body"].localPosition += Vector3.down * (hit * 0.18f * weight);
            }
            // The veils flare for every Herald attack.
            Rotate("veilL", -18f * pull, 0, -12f * pull);
            Rotate("veilR", -18f * pull, 0, 12f * pull);
            return;
        }
        if (attack is VoidAttack.Claw or VoidAttack.Sweep or VoidAttack.Screech)
        {
            if (Kind == VoidKind.Hunter)
            {
                // The parity of the attack sequence picks the side: even uses the left sickle and
                // hook, odd the right. For example, seq 3 gives the right side with twist +1,
                // which mirrors the yaw.
                var left = (_view.GetZDO().GetInt("mellarel.beyond.void.seq", 0) & 1) == 0;
                var twist = left ? -1f : 1f;
                Rotate("body", Mathf.Lerp(-6f * charge, 12f, hit) * weight, twist * Mathf.Lerp(-15f * charge, 20f, hit) * weight);
                Rotate("thorax", Mathf.Lerp(-12f * charge, 15f, hit) * weight, twist * Mathf.Lerp(-32f * charge, 40f, hit) * weight);
                Rotate("abdomen", 0f, -twist * 12f * charge * weight);
                Rotate("head", -10f * charge * weight);
                Rotate("neckL", Mathf.Lerp(-18f * charge, 15f, hit) * weight);
                Rotate("neckR", Mathf.Lerp(-12f * charge, 22f, hit) * weight);
                Rotate("jawL", 28f * charge * weight);
                Rotate("jawR", 24f * charge * weight);
                Rotate(left ? "sickleL" : "sickleR", Mathf.Lerp(-105f * charge, 45f, hit) * weight, twist * Mathf.Lerp(-25f * charge, 40f, hit) * weight, twist * 18f * weight);
                Rotate(left ? "hookL" : "hookR", Mathf.Lerp(-60f * charge, 55f, hit) * weight);
                // Crouches up to 13 cm while charging, fading as hit rises, then lunges 0.2
                // forward at the strike.
                _bones["body"].localPosition += Vector3.down * (0.13f * charge * (1f - hit) * weight) + Vector3.forward * (0.2f * hit * weight);
                return;
            }
            // Non-Hunter swings use only the right arm. Sweep mirrors the yaw to swing the other
            // way.
            var side = attack == VoidAttack.Sweep ? -1f : 1f;
            Rotate("chest", 8f * charge * weight, side * Mathf.Lerp(-40f * charge, 65f, hit) * weight);
            Rotate("armR", Mathf.Lerp(-25f * charge, 35f, hit) * weight, side * Mathf.Lerp(-70f * charge, 70f, hit) * weight, 40f * weight);
            Rotate("foreR", -35f * weight);
            Rotate("head", 0, -20f * side * weight);
        }
        else if (attack is VoidAttack.Dash or VoidAttack.Nova or VoidAttack.SoulPulse or VoidAttack.Falter or VoidAttack.Summon)
        {
            // Both arms share one pitch, from -115° times charge overhead to 25° at the strike.
            var raise = Mathf.Lerp(-115f * charge, 25f, hit) * weight;
            Rotate("armL", raise, 0f, -25f * weight);
            Rotate("armR", raise, 0f, 25f * weight);
            Rotate("foreL", -35f * weight);
            Rotate("foreR", -35f * weight);
            Rotate("chest", Mathf.Lerp(-12f * charge, 18f, hit) * weight);
            Rotate("head", -15f * charge * weight);
        }
        else if (attack is VoidAttack.Ultimate or VoidAttack.Lunge)
        {
            Rotate("body", Mathf.Lerp(-12f * charge, 16f, hit) * weight);
            Rotate("head", -15f * charge * weight);
            if (Kind == VoidKind.Hunter)
            {
                Rotate("frontL", -55f * hit * weight);
                Rotate("frontR", -55f * hit * weight);
                Rotate("rearL", 35f * hit * weight);
                Rotate("rearR", 35f * hit * weight);
                Rotate("jawL", 30f * charge * weight);
                Rotate("jawR", 25f * charge * weight);
                Rotate("sickleL", -80f * hit * weight, 0f, -15f);
                Rotate("sickleR", -80f * hit * weight, 0f, 15f);
                Rotate("thorax", Mathf.Lerp(-10f * charge, 15f, hit) * weight);
                Rotate("abdomen", Mathf.Lerp(12f * charge, -10f, hit) * weight);
                Rotate("tail", 25f * charge * weight);
                Rotate("tailtip", -20f * hit * weight);
                // A leap arc: sin(impact·π) peaks at 0.6 halfway through the active window and
                // returns to 0. During the windup the body crouches by 0.24 times charge.
                _bones["body"].localPosition += Vector3.up * (Mathf.Sin(impact * Mathf.PI) * 0.6f - (age < windup ? 0.24f * charge : 0f));
            }
            else
            {
            // Non-Hunter kinds only hold the right arm out for these attacks.
            Rotate("armR", -65f * weight, 0f, 20f * weight);
            Rotate("foreR", -30f * weight);
            }
        }
    }

    /// <summary>
    /// One case per Boss attack. An attack with no case adds nothing here, so the gait and held-arm
    /// layers remain.
    /// </summary>
    private void BossPose(VoidAttack attack, float age, float charge, float hit, float weight)
    {
        var pull = charge * weight;
        switch (attack)
        {
            case VoidAttack.Claw:
                Rotate("body", 0, Mathf.Lerp(-12f * charge, 18f, hit) * weight);
                Rotate("chest", 8f * pull, Mathf.Lerp(-55f * charge, 65f, hit) * weight);
                Rotate("armR", Mathf.Lerp(-45f * charge, -10f, hit) * weight, Mathf.Lerp(-75f * charge, 75f, hit) * weight, 30f * weight);
                Rotate("foreR", Mathf.Lerp(-75f * charge, -20f, hit) * weight);
                Rotate("handR", Mathf.Lerp(10f * charge, -35f, hit) * weight, Mathf.Lerp(-15f * charge, 35f, hit) * weight, Mathf.Lerp(-35f * charge, 20f, hit) * weight);
                Rotate("armL", -25f * weight, 0, -18f * weight);
                Rotate("foreL", -45f * weight);
                Rotate("head", 0, -20f * weight);
                break;
            case VoidAttack.Sweep:
                Rotate("chest", Mathf.Lerp(-12f * charge, 20f, hit) * weight, Mathf.Lerp(45f * charge, -65f, hit) * weight, Mathf.Lerp(-8f * charge, 12f, hit) * weight);
                Rotate("armR", Mathf.Lerp(-105f * charge, 25f, hit) * weight, Mathf.Lerp(55f * charge, -65f, hit) * weight, 35f * weight);
                Rotate("foreR", Mathf.Lerp(-90f * charge, -20f, hit) * weight);
                Rotate("handR", Mathf.Lerp(30f * charge, -30f, hit) * weight, Mathf.Lerp(30f * charge, -30f, hit) * weight, Mathf.Lerp(10f * charge, -30f, hit) * weight);
                Rotate("armL", -45f * weight, 0, -15f * weight);
                Rotate("head", 10f * hit * weight, 25f * weight);
                break;
            case VoidAttack.Dash:
                Rotate("armL", Mathf.Lerp(-165f * charge, 35f, hit) * weight, 0, -12f * weight);
                Rotate("foreL", Mathf.Lerp(-45f * charge, -5f, hit) * weight);
                Rotate("armR", 25f * weight, 0, 20f * weight);
                Rotate("chest", Mathf.Lerp(-22f * charge, 32f, hit) * weight, -12f * pull);
                Rotate("legL", -16f * hit * weight);
                Rotate("legR", -16f * hit * weight);
                Rotate("shinL", 32f * hit * weight);
                Rotate("shinR", 32f * hit * weight);
                _bones["body"].localPosition += Vector3.down * (0.32f * hit * weight);
                Rotate("head", Mathf.Lerp(-20f * charge, 18f, hit) * weight);
                break;
            case VoidAttack.Nova:
                Rotate("armL", -12f * pull, 0, -78f * pull);
                Rotate("armR", -12f * pull, 0, 78f * pull);
                Rotate("foreL", -18f * pull);
                Rotate("foreR", -18f * pull);
                Rotate("chest", -18f * pull);
                Rotate("head", -25f * pull);
                // The core spins on two axes and floats up to 30 cm up and 22 cm forward as charge
                // builds. This requires a "core" bone.
                Rotate("core", 0, age * 180f, age * 90f);
                _bones["core"].localPosition += Vector3.up * (0.3f * pull) + Vector3.forward * (0.22f * pull);
                _bones["body"].localPosition += Vector3.up * (0.12f * pull);
                break;
            case VoidAttack.Ultimate:
                Rotate("body", Mathf.Lerp(22f * charge, 12f, hit) * weight);
                Rotate("chest", 5f * weight, -20f * pull);
                Rotate("head", -15f * weight);
                Rotate("armL", -55f * weight, 25f * weight, -30f * weight);
                Rotate("foreL", -80f * weight);
                Rotate("armR", Mathf.Lerp(45f * charge, -80f, hit) * weight, -30f * weight, 28f * weight);
                Rotate("foreR", -30f * weight);
                // After the windup the legs resume the stride, scaled by _moving and weight, so
                // the Boss can walk while charging. During the windup the legs stay braced.
                var step = age < VoidCreatureRules.Windup(attack) ? 0f : Mathf.Sin(_stride) * 30f * _moving * weight;
                Rotate("legL", -20f * pull + step);
                Rotate("legR", -20f * pull - step);
                // Each shin adds walk bend only on its trailing half of the stride, on top of the
                // braced bend.
                Rotate("shinL", 25f * pull + Mathf.Max(0, -step));
                Rotate("shinR", 25f * pull + Mathf.Max(0, step));
                _bones["body"].localPosition += Vector3.down * (0.22f * pull);
                break;
            case VoidAttack.Summon:
                Rotate("armL", -90f * pull, 0f, -45f * pull);
                Rotate("armR", -90f * pull, 0f, 45f * pull);
                Rotate("foreL", -65f * pull);
                Rotate("foreR", -65f * pull);
                Rotate("head", -20f * pull);
                Rotate("core", 0f, age * 100f);
                break;
            case VoidAttack.AshPulse:
                Rotate("armL", Mathf.Lerp(-120f * charge, -70f, hit) * weight, -15f * pull, -20f * weight);
                Rotate("foreL", Mathf.Lerp(-35f * charge, -20f, hit) * weight);
                Rotate("armR", 35f * weight, 0f, 20f * weight);
                Rotate("foreR", -20f * weight);
                Rotate("chest", Mathf.Lerp(-15f * charge, 10f, hit) * weight, -12f * pull);
                Rotate("head", -12f * pull);
                Rotate("core", 0f, age * 120f);
                break;
        }
    }
}
