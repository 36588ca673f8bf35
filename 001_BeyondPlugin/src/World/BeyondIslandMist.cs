/*
 * Keeps a ring of fog particles around a given centre while the caller reports it active, drawn
 * with the material, vertex streams and start colour copied from the game's native ParticleMist.
 * Update is meant to be called every frame. On the first active call it looks for a usable
 * ParticleMist, retrying at most every 10 seconds and warning once if none works. When it
 * activates or the centre moves, it refills the system with 210 particles whose lifetimes are
 * staggered. After that it adds particles at a steady rate and recolours every live particle by
 * its distance from the camera. Dispose destroys the created object.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed class BeyondIslandMist : IDisposable
    {
        /// <summary>
        /// Caps both the system's maxParticles and the shared read buffer, so GetParticles can
        /// never return more particles than _buffer holds.
        /// </summary>
        private const int MaximumParticles = 320;
        private readonly ParticleSystem.Particle[] _buffer = new ParticleSystem.Particle[MaximumParticles];
        /// <summary>
        /// A fixed seed makes each new instance produce the same sequence of positions, sizes and
        /// colour seeds.
        /// </summary>
        private readonly System.Random _random = new System.Random(719031);

        private GameObject _root;
        private ParticleSystem _particles;
        /// <summary>
        /// Used only until Create replaces it with the source's emission scaled and clamped to
        /// 12..16 particles per second.
        /// </summary>
        private float _perSecond = 25f;
        private Vector3 _center;
        private bool _active;
        /// <summary>
        /// Ensures the "unavailable" warning is logged at most once per instance, even though the
        /// lookup is retried.
        /// </summary>
        private bool _warned;
        private float _nextSearch;
        /// <summary>
        /// Carries the fractional particle count from frame to frame, so that low rates still emit
        /// whole particles over time.
        /// </summary>
        private float _accumulator;
        /// <summary>
        /// The start colour copied from the native mist; ParticleColour samples it for every
        /// particle.
        /// </summary>
        private ParticleSystem.MinMaxGradient _color;

        public void Update(bool active, Vector3 center)
        {
            if (!active)
            {
                // Clears the particles instead of letting them fade, so reactivating never shows
                // fog left at an old centre.
                if (_active && _particles != null)
                {
                    _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    _root.SetActive(false);
                }
                _active = false;
                _accumulator = 0f;
                return;
            }
            if (_particles == null)
            {
                // Uses unscaled time, so the 10 second retry interval keeps running while game
                // time is paused or scaled.
                if (Time.unscaledTime < _nextSearch) return;
                _nextSearch = Time.unscaledTime + 10f;
                var source = FindSource();
                if (source == null || !Create(source))
                {
                    if (!_warned)
                    {
                        Debug.LogWarning("[Beyond] Native ParticleMist visual is unavailable; arena uses environment haze only. Visible mist needs a supported native particle material.");
                        _warned = true;
                    }
                    return;
                }
            }
            // A squared distance above 1 means the centre moved more than one unit; any such move
            // rebuilds the whole field at the new place.
            if (!_active || Vector3.SqrMagnitude(_center - center) > 1f)
            {
                _center = center;
                _root.transform.position = center;
                _root.SetActive(true);
                _particles.Clear(true);
                _particles.Play(true);
                Emit(210);
                int fullCount = _particles.GetParticles(_buffer);
                // All 210 particles start with an 18 second lifetime. Giving each a random 2..16
                // seconds left makes them expire at different times, instead of the whole field
                // vanishing at once.
                for (int i = 0; i < fullCount; i++) _buffer[i].remainingLifetime = Range(2f, 16f);
                _particles.SetParticles(_buffer, fullCount);
                _accumulator = 0f;
            }
            _active = true;
            // The frame time is capped at 0.1 s. For example, with a 0.5 s frame and 14 per
            // second, 1.4 is added: one particle is emitted and 0.4 is carried. At most 8 are
            // emitted per frame, and any count above that is dropped rather than carried.
            _accumulator += Mathf.Min(Time.deltaTime, 0.1f) * _perSecond;
            int count = Mathf.FloorToInt(_accumulator);
            if (count > 0)
            {
                _accumulator -= count;
                Emit(Mathf.Min(count, 8));
            }
            FadeAtCamera();
        }

        private static ParticleMist FindSource()
        {
            // Prefers the singleton. Otherwise it scans every loaded ParticleMist, inactive ones
            // included, and takes the first one that has a ParticleSystem.
            if (ParticleMist.instance != null) return ParticleMist.instance;
            var candidates = Resources.FindObjectsOfTypeAll<ParticleMist>();
            for (int index = 0; index < candidates.Length; index++)
            {
                var candidate = candidates[index];
                if (candidate != null && candidate.GetComponent<ParticleSystem>() != null) return candidate;
            }
            return null;
        }

        private bool Create(ParticleMist source)
        {
            var sourceParticles = source.GetComponent<ParticleSystem>();
            var sourceRenderer = source.GetComponent<ParticleSystemRenderer>();
            // Rejects the source if it has no material or an unsupported shader. _root and
            // _particles stay null, so Update retries after its 10 second wait.
            if (sourceParticles == null || sourceRenderer == null || sourceRenderer.sharedMaterial == null ||
                sourceRenderer.sharedMaterial.shader == null || !sourceRenderer.sharedMaterial.shader.isSupported)
                return false;
            _root = new GameObject("mellarel.beyond.local-island-mist");
            // The object starts inactive, so nothing renders until Update has placed it at a
            // centre.
            _root.SetActive(false);
            _root.layer = source.gameObject.layer;
            _particles = _root.AddComponent<ParticleSystem>();
            var main = _particles.main;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = MaximumParticles;
            // World space keeps each particle at its emitted position; startSpeed 0 leaves all
            // motion to the velocity set in Emit.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 18f;
            main.startSpeed = 0f;
            main.startSize = 6f;
            _color = sourceParticles.main.startColor;
            main.startColor = _color;
            var colour = _particles.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            // The colour keys are white, so only alpha changes over a particle's life: 0 at birth,
            // full at 16%, 0.8 at 72% and 0 at death, which gives a fade in and a fade out.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.16f), new GradientAlphaKey(0.8f, 0.72f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;
            var size = _particles.sizeOverLifetime;
            size.enabled = true;
            // Particles grow from 70% to 100% of their start size over their lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(1f, 1f)));
            var emission = _particles.emission;
            // Built-in emission and shape are off, because every particle comes from explicit Emit
            // calls with a computed position.
            emission.enabled = false;
            var shape = _particles.shape;
            shape.enabled = false;
            var renderer = _root.GetComponent<ParticleSystemRenderer>();
            // Copies the materials and the active vertex streams together, so the native shader
            // receives the per-vertex data layout it was set up for.
            renderer.sharedMaterials = sourceRenderer.sharedMaterials;
            var streams = new List<ParticleSystemVertexStream>();
            sourceRenderer.GetActiveVertexStreams(streams);
            renderer.SetActiveVertexStreams(streams);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.sortMode = ParticleSystemSortMode.Distance;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // For example, an m_localEmission of 40 gives 14 per second. Any value up to about
            // 34.3 gives 12, and any value from about 45.7 up gives 16.
            _perSecond = Mathf.Clamp(source.m_localEmission * 0.35f, 12f, 16f);
            Debug.Log("[Beyond] Local island mist uses native ParticleMist material '" + sourceRenderer.sharedMaterial.name + "', capped at " + MaximumParticles + " particles; visibility needs manual calibration.");
            return true;
        }

        /// <summary>
        /// Returns a uniform value from lo up to, but not including, hi.
        /// </summary>
        private float Range(float lo, float hi) { return lo + (float)_random.NextDouble() * (hi - lo); }

        private Color ParticleColour(uint seed)
        {
            // The seed picks a fixed point in [0,1) at which the copied colour is evaluated, so a
            // particle gets the same base colour every frame. The channels are then dimmed and the
            // alpha is scaled to 70%.
            Color colour = _color.Evaluate((seed % 65535) / 65535f);
            colour.r *= 0.58f;
            colour.g *= 0.56f;
            colour.b *= 0.62f;
            colour.a *= 0.70f;
            return colour;
        }

        private void FadeAtCamera()
        {
            var camera = Utils.GetMainCamera();
            if (camera == null) return;
            var eye = camera.transform.position;
            // The colour is rebuilt from the seed each frame rather than taken from the particle's
            // current startColor. Otherwise the camera fade would compound from frame to frame.
            int count = _particles.GetParticles(_buffer);
            for (int i = 0; i < count; i++)
            {
                Color colour = ParticleColour(_buffer[i].randomSeed);
                // The alpha is multiplied by TrialArenaArt.CameraFade, using the eye-to-particle
                // distance and the particle's start size.
                colour.a *= TrialArenaArt.CameraFade(Vector3.Distance(eye, _buffer[i].position), _buffer[i].startSize);
                _buffer[i].startColor = colour;
            }
            _particles.SetParticles(_buffer, count);
        }

        private void Emit(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // With 78% probability a particle goes in the wider band, 31..49 units out, higher
                // (0.8..4.5) and larger (5..8.5). The rest go 9..32 units out, lower and smaller.
                bool inner = _random.NextDouble() < 0.78;
                float radius = inner ? Range(31f, 49f) : Range(9f, 32f);
                float angle = Range(0f, Mathf.PI * 2f);
                var offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                // The seed is stored as randomSeed, so FadeAtCamera can later recover the same
                // base colour from the particle alone.
                uint seed = (uint)_random.Next(1, int.MaxValue);
                var emit = new ParticleSystem.EmitParams();
                emit.position = _center + new Vector3(offset.x, inner ? Range(0.8f, 4.5f) : Range(0.35f, 1.5f), offset.y);
                emit.startSize = inner ? Range(5f, 8.5f) : Range(3.5f, 5.5f);
                emit.startLifetime = 18f;
                emit.startColor = ParticleColour(seed);
                emit.randomSeed = seed;
                emit.velocity = new Vector3(0.12f, 0.015f, 0.055f);
                emit.rotation = Range(0f, 360f);
                _particles.Emit(emit, 1);
            }
        }

        public void Dispose()
        {
            // Nulling the fields makes a later active Update search for a source again and
            // rebuild.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _particles = null;
            _active = false;
        }
    }
}
