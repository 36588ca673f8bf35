/*
 * Shows a short, local-only presentation of an arriving gift: a golden and cyan ring, a light
 * shaft coming down from the nearest overhead obstruction, glow quads, wisps, a point light and an
 * optional one-shot sound copied from a loaded game sound. Begin checks the position, builds
 * everything under one hidden root in Create, then activates it; a motion component added to that
 * root holds the effect as Owner, and Tick animates by unscaled time since the start. MoveTo
 * follows a moving anchor, probes overhead clearance again only after real movement, and gives up
 * beyond 32 units. Failures while building, following or animating end in Dispose, which stops the
 * sound and destroys the root and the owned materials, mesh and texture; sound failures only log a
 * warning.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// Begin sets the scene, anchor and start time. After Dispose the object stays inert: the
    /// _disposed flag makes MoveTo and TickVisual return without work.
    /// </summary>
    internal sealed class ProphecyGiftEffect : IDisposable
    {
        /// <summary>
        /// Nominal length of the presentation in seconds. It is the wisp system's duration, the
        /// point where fade and the sound's volume modifier reach zero, and also the upper clamp
        /// for the sound's pitch. TickVisual keeps the objects until 1.5 s before disposing them.
        /// </summary>
        internal const float Delay = 1.2f;

        // The arrival must remain readable from the bounded presentation anchor.
        private const float MaximumFollowDistance = 32f;
        /// <summary>
        /// Upper bound in units for the clear shaft above the anchor; with a 0.35 margin added, it
        /// is also the ray length in ProbeCeiling.
        /// </summary>
        private const float MaximumShaftHeight = 10f;
        /// <summary>
        /// One-shot flags: each kind of warning is logged at most once while the class's static
        /// state lives, however many effects fail.
        /// </summary>
        private static bool _warnedSound;
        private static bool _warnedVisual;
        /// <summary>
        /// Every material, mesh and texture passed through Own lands here. These are not children
        /// of the root, so Dispose destroys them separately.
        /// </summary>
        private readonly List<UnityEngine.Object> _assets = new List<UnityEngine.Object>(4);
        /// <summary>
        /// Reused for each glow quad so the four quads can share one material yet each draw its own
        /// tint and alpha.
        /// </summary>
        private readonly MaterialPropertyBlock _glowTint = new MaterialPropertyBlock();
        /// <summary>
        /// Cache of the donor sound component, tied to the scene it was found in; PrepareSound
        /// drops the cached donor when a different ZNetScene is current.
        /// </summary>
        private static ZNetScene _soundScene;
        private static ZSFX _soundDonor;
        private GameObject _root;
        private GameObject _visual;
        private GameObject _aperture;
        private ProphecyGiftMotion _motion;
        private LineRenderer _gold;
        private LineRenderer _cyan;
        private LineRenderer _shaft;
        private LineRenderer _core;
        private MeshRenderer _cloud;
        private MeshRenderer _cloudLeft;
        private MeshRenderer _cloudRight;
        private MeshRenderer _tip;
        private Material _wispMaterial;
        private ParticleSystem _wisps;
        private Light _light;
        private ZSFX _voice;
        private ZNetScene _scene;
        /// <summary>
        /// _initialCenter is the fixed reference for the 32-unit follow limit, while
        /// _clearanceCenter records where the last ceiling probe ran.
        /// </summary>
        private Vector3 _initialCenter;
        private Vector3 _clearanceCenter;
        /// <summary>
        /// Time.unscaledTime at Begin. All animation timing is measured from here, so a paused or
        /// slowed game clock doesn't stretch the effect.
        /// </summary>
        private float _started;
        /// <summary>
        /// Next elapsed time at which TickVisual may emit one more wisp.
        /// </summary>
        private float _nextWisp;
        /// <summary>
        /// Clear height above the anchor from the last ProbeCeiling, between 0 and
        /// MaximumShaftHeight. The shaft, the cloud glows and the aperture scale all derive from
        /// it.
        /// </summary>
        private float _shaftHeight;
        private bool _disposed;
        private bool _clearanceReady;

        /// <summary>
        /// Returns an effect even when nothing is drawn. With no scene, a null graphics device or
        /// no main camera the effect has no root, so the first Tick disposes it. A non-finite
        /// center throws instead.
        /// </summary>
        internal static ProphecyGiftEffect Begin(Vector3 center)
        {
            if (!Finite(center))
            {
                throw new ArgumentOutOfRangeException(nameof(center));
            }

            var effect = new ProphecyGiftEffect { _scene = ZNetScene.instance, _initialCenter = center, _started = Time.unscaledTime };
            if (effect._scene == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || Utils.GetMainCamera() == null)
            {
                return effect;
            }

            // Protect the global random sequence. Renderer and sound paths are independent:
            // a missing optional sound must not prevent a live prayer from creating only its visual.
            var savedState = UnityEngine.Random.state;
            // If Create throws, Dispose tears down the partly built root and any owned assets, and
            // the caller still receives an inert, disposed effect.
            try
            {
                effect.Create(center);
            }
            catch (Exception error)
            {
                WarnVisual("Presentation omitted", error);
                effect.Dispose();
            }
            finally
            {
                // Restored in finally, so the global sequence is unchanged even when Create fails
                // partway through.
                UnityEngine.Random.state = savedState;
            }

            return effect;
        }

        /// <summary>
        /// Keeps the visual on a moving anchor. Moving more than 32 units from the start position
        /// (a squared distance over 1024) ends the effect instead of following.
        /// </summary>
        internal void MoveTo(Vector3 center)
        {
            if (_disposed || !Finite(center))
            {
                return;
            }

            if ((center - _initialCenter).sqrMagnitude > MaximumFollowDistance * MaximumFollowDistance)
            {
                Dispose();
                return;
            }

            try
            {
                // With no visual, as in a headless run or after creation failed, only the distance
                // limit applies.
                if (_visual != null)
                {
                    // Only the bounded anchor motion may invalidate the last vertical clearance probe. Frame-driven
                    // rendering jitter or unrelated camera motion must not become bump/ceiling placement.
                    if (!_clearanceReady || (center - _clearanceCenter).sqrMagnitude >= .04f)
                    {
                        // 0.04 is 0.2 squared: a shift of 0.15 units reuses the last height, while
                        // a shift of 0.25 units probes again.
                        ProbeCeiling(center);
                    }

                    _visual.transform.position = center;
                }
            }
            catch (Exception error)
            {
                WarnVisual("Following stopped", error);
                Dispose();
            }
        }

        /// <summary>
        /// Measures free space above the anchor at five points: the anchor itself and 0.75 units
        /// along each world horizontal axis. The lowest result wins, so one overhang near the
        /// anchor shortens the whole shaft.
        /// </summary>
        private void ProbeCeiling(Vector3 center)
        {
            // Ordinary world/platform geometry limits the shaft height. A bounded visual
            // may fade, but it never blocks the gameplay gift outside its presentation.
            int mask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle" });
            // If none of the named layers exist the mask is 0 and the height stays 0, which hides
            // the shafts and glow quads.
            float height = mask == 0 ? 0f : MaximumShaftHeight;
            foreach (Vector3 offset in CeilingProbes)
            {
                Vector3 origin = center + offset;
                // A probe point already inside geometry leaves no usable space, so the height
                // drops to 0 and the remaining probes are skipped.
                if (Physics.CheckSphere(origin, .06f, mask, QueryTriggerInteraction.Ignore))
                {
                    height = 0f;
                    break;
                }
                // The ray reaches 0.35 past the maximum, and that margin is subtracted from the
                // hit. A ceiling 3 units up gives 2.65, one within 0.35 gives 0, and with no hits
                // the height stays 10.
                if (Physics.Raycast(origin, Vector3.up, out RaycastHit hit, MaximumShaftHeight + .35f, mask, QueryTriggerInteraction.Ignore))
                {
                    height = Mathf.Min(height, Mathf.Max(0f, hit.distance - .35f));
                }
            }

            // Recording the centre and the ready flag lets MoveTo skip probes until the anchor
            // moves again.
            _shaftHeight = height;
            _clearanceCenter = center;
            _clearanceReady = true;
        }

        /// <summary>
        /// Registers an asset made by this effect for destruction in Dispose and returns it
        /// unchanged, so creation and registration fit in one expression.
        /// </summary>
        private T Own<T>(T asset) where T : UnityEngine.Object
        {
            _assets.Add(asset);
            return asset;
        }

        /// <summary>
        /// Builds the whole hierarchy while the root is inactive, then activates it and starts the
        /// wisps and sound. Begin catches any throw from here.
        /// </summary>
        private void Create(Vector3 center)
        {
            // Falls back from the additive particle shader to the sprite shader. If neither is
            // found and supported, creation stops with an exception that Begin turns into a
            // warning.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null || !shader.isSupported)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null || !shader.isSupported)
            {
                throw new InvalidOperationException("No supported local gift shader.");
            }

            _root = new GameObject("Beyond local prophecy gift");
            // Inactive until the end of Create, so the added components are not awakened or shown
            // while half configured.
            _root.SetActive(false);
            // Parented under the scene's object, so the effect's objects are destroyed along with
            // that object.
            _root.transform.SetParent(_scene.transform, false);
            _visual = new GameObject("Golden gift aperture");
            _visual.transform.SetParent(_root.transform, false);
            _visual.transform.position = center;
            // Rings, wisps and light hang under the aperture so TickVisual can scale them
            // together. Shafts and glow quads sit directly under _visual and keep their real
            // height.
            _aperture = new GameObject("Gift arrival halo");
            _aperture.transform.SetParent(_visual.transform, false);
            // Resolve the first spatial placement inside this same hidden creation pass. No owned
            // mesh, animation component or asset exists until this finite clearance result is available.
            ProbeCeiling(center);

            // One material serves both rings. A white texture and white tint leave the colour to
            // the line renderers' vertex colours, and queue +3 draws the rings before the +4 wisp
            // material.
            Material filament = Own(new Material(shader)
            {
                name = "Beyond owned gift filament",
                mainTexture = Texture2D.whiteTexture,
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 3
            });
            Tint(filament, Color.white);
            // A gold ellipse 0.40 by 0.53 with 48 points and a cyan one 0.27 by 0.36 with 36
            // points. Both start fully transparent until TickVisual sets their alpha.
            _gold = Ring("Gold aperture", filament, 48, .40f, .53f, .023f, new Color(1f, .75f, .22f, 0f));
            _cyan = Ring("Cyan inner filament", filament, 36, .27f, .36f, .014f, new Color(.4f, .9f, 1f, 0f));
            // Once TickVisual turns _visual to face the camera, positive local z moves the cyan
            // ring slightly toward it.
            _cyan.transform.localPosition = new Vector3(0, 0, .025f);
            // The shafts, glow quads and particles all share the wisp material with its generated
            // soft glow texture, so tinting it in TickVisual fades all of them together.
            _wispMaterial = Own(new Material(shader) { name = "Beyond owned gift wisps", mainTexture = Glow(), renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 4 });
            Tint(_wispMaterial, Color.white);
            _shaft = Shaft("Descending golden light", _wispMaterial);
            _core = Shaft("Descending cyan core", _wispMaterial);
            // The four glow renderers share one quad mesh; each gets its size and colour from
            // GlowAt.
            Mesh glowQuad = GlowQuad();
            _cloud = GlowRenderer("Soft cloud opening", glowQuad, _wispMaterial);
            _cloudLeft = GlowRenderer("Left cloud glow", glowQuad, _wispMaterial);
            _cloudRight = GlowRenderer("Right cloud glow", glowQuad, _wispMaterial);
            _tip = GlowRenderer("Descending light front", glowQuad, _wispMaterial);

            GameObject particles = new GameObject("Bounded gift wisps");
            particles.transform.SetParent(_aperture.transform, false);
            _wisps = particles.AddComponent<ParticleSystem>();
            // Seeding from the root's instance id replaces the particle system's automatic random
            // seed.
            _wisps.useAutoRandomSeed = false;
            _wisps.randomSeed = unchecked((uint)_root.GetInstanceID());
            var main = _wisps.main;
            main.playOnAwake = false;
            main.loop = false;
            // Unscaled time matches the clock TickVisual uses; the system runs once for Delay
            // seconds and never loops.
            main.useUnscaledTime = true;
            main.duration = Delay;
            main.maxParticles = 32;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.30f, .55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.10f, .22f);
            main.startSize = new ParticleSystem.MinMaxCurve(.055f, .13f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, .73f, .20f, .9f), new Color(.4f, .9f, 1f, .8f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // AlwaysSimulate keeps the wisps advancing even while the system is off-screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = _wisps.emission;
            // Emission is off, and every particle comes from an explicit Emit call: 12 at the
            // start, then single wisps from TickVisual, all within the 32-particle cap.
            emission.enabled = false;
            var shape = _wisps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = .27f;
            var velocity = _wisps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // Orbiting about local z swirls the wisps around the ring's axis, while a small upward
            // velocity lifts them.
            velocity.orbitalZ = 1.3f;
            velocity.y = .08f;
            Gradient colourGradient = new Gradient();
            // Alpha rises from 0 to full in the first 15% of a particle's life, eases to 0.65 by
            // 65% and fades to 0 at the end.
            colourGradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .15f), new GradientAlphaKey(.65f, .65f), new GradientAlphaKey(0f, 1f) });
            var colour = _wisps.colorOverLifetime;
            colour.enabled = true;
            colour.color = colourGradient;
            ParticleSystemRenderer particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
            particleRenderer.sharedMaterial = _wispMaterial;
            particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            particleRenderer.receiveShadows = false;

            GameObject lightObject = new GameObject("Local gift light");
            lightObject.transform.SetParent(_aperture.transform, false);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, .76f, .30f);
            _light.range = 3.2f;
            // Starts dark; TickVisual sets the intensity to 1.25 times the fade.
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            // Sound preparation is isolated, so its failure leaves the visual intact and is logged
            // only once.
            try
            {
                PrepareSound(center);
            }
            catch (Exception error)
            {
                // The visual still announces the already prepared gift, but the reason is not dropped.
                WarnSound("Native gift sound could not be prepared: " + error.GetBaseException().Message);
            }
            // The motion component is added last and given this effect as Owner before the root
            // becomes active.
            _motion = _root.AddComponent<ProphecyGiftMotion>();
            _motion.Owner = this;
            _root.SetActive(true);
            _wisps.Play();
            // An opening burst of 12 wisps; TickVisual emits the later ones one at a time.
            _wisps.Emit(12);
            try
            {
                _voice?.Play();
            }
            catch (Exception error)
            {
                WarnSound("Native gift sound could not start: " + error.GetBaseException().Message);
            }
            // One immediate animation step, so the first visible frame already has the right
            // alpha, scale and shaft positions.
            Tick();
        }

        /// <summary>
        /// Builds a closed elliptical line in the aperture's local XY plane. Points are evenly
        /// spaced by angle: with 48 segments each step is 7.5 degrees, and point 0 sits at
        /// (xRadius, 0).
        /// </summary>
        private LineRenderer Ring(string name, Material material, int segments, float xRadius, float yRadius, float width, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_aperture.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = segments;
            line.widthMultiplier = width;
            // Round corners with no cap vertices: caps on a tiny closed ring would draw visible spokes
            // from the shared ring centre.
            line.numCornerVertices = 2;
            line.numCapVertices = 0;
            // View alignment keeps the thin line facing the camera.
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = line.endColor = color;
            Vector3[] points = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                float radians = i * Mathf.PI * 2 / segments;
                points[i] = new Vector3(Mathf.Cos(radians) * xRadius, Mathf.Sin(radians) * yRadius, 0);
            }
            line.SetPositions(points);
            return line;
        }

        /// <summary>
        /// Creates a two-point vertical beam under _visual that starts transparent. TickVisual sets
        /// its endpoints, widths and colours each frame.
        /// </summary>
        private LineRenderer Shaft(string name, Material material)
        {
            GameObject go = new GameObject(name);
            // Vertically above the anchor, not a sibling of the ring.
            go.transform.SetParent(_visual.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.loop = false;
            line.alignment = LineAlignment.View;
            // Stretch maps the glow texture once along the whole beam, whatever its length.
            line.textureMode = LineTextureMode.Stretch;
            line.numCornerVertices = line.numCapVertices = 0;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = line.endColor = Color.clear;
            return line;
        }

        /// <summary>
        /// A unit quad centred on the origin in the XY plane, made of two triangles, with UVs
        /// covering the texture once. Scaling its transform gives any glow size.
        /// </summary>
        private Mesh GlowQuad()
        {
            Mesh mesh = Own(new Mesh { name = "Beyond owned gift glow quad" });
            mesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Uploading the static primitive as unreadable avoids keeping a CPU copy of its vertices.
            mesh.RecalculateBounds();
            // After this the vertex data can't be read or changed from script, so the mesh must be
            // complete before this call.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Lighting, shadows and probes are turned off so the additive quad shows exactly the tint
        /// it is given.
        /// </summary>
        private MeshRenderer GlowRenderer(string name, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_visual.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return renderer;
        }

        /// <summary>
        /// Places one glow quad at local (x, y) and sizes it by scaling. The tint goes through the
        /// shared property block, so the material's own colour is left unchanged.
        /// </summary>
        private void GlowAt(MeshRenderer renderer, float x, float y, float width, float height, Color tint)
        {
            if (renderer == null)
            {
                return;
            }
            // The ring remains the arrival cue when the player is already under the ceiling. Empty/tiny
            // glow meshes are removed from the frame instead of being drawn with nonzero alpha.
            renderer.enabled = _shaftHeight >= .25f;
            // A z of 0.04 puts the quads a little further toward the camera than the cyan ring's
            // 0.025.
            renderer.transform.localPosition = new Vector3(x, y, .04f);
            renderer.transform.localScale = new Vector3(width, height, 1f);
            // The block is cleared first so no value from the previous quad carries over. Both
            // names are written so whichever one the shader reads gets the tint.
            _glowTint.Clear();
            foreach (string property in TintNames)
            {
                _glowTint.SetColor(property, tint);
            }
            renderer.SetPropertyBlock(_glowTint);
        }

        /// <summary>
        /// Generates a 32 by 32 radial falloff. Each pixel's centre maps to -1..1, and alpha is (1
        /// − r²)³, which is zero outside the unit circle. At r² = 0.5 the alpha is 0.125, stored as
        /// 32 of 255.
        /// </summary>
        private Texture2D Glow()
        {
            Texture2D texture = Own(new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Beyond soft gift glow" });
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float nx = (x + .5f) / 32f * 2f - 1f, ny = (y + .5f) / 32f * 2f - 1f;
                    float alpha = Mathf.Pow(Mathf.Max(0f, 1f - nx * nx - ny * ny), 3f);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture unreadable, so the pixels must be set
            // before this call.
            texture.Apply(false, true);
            return texture;
        }

        // The donor is a loaded game asset, not a bundled substitute. A fresh source copying the donor's
        // mixer settings is then played once; the finite timer silences only that copy.
        private void PrepareSound(Vector3 center)
        {
            // Without the audio manager no sound is prepared, and the visual carries on alone.
            if (AudioMan.instance == null)
            {
                WarnSound("Native effects audio is not ready; the gift visual continues.");
                return;
            }
            // The donor cache is valid only for the scene it was found in; a new scene clears it
            // so a fresh search runs.
            if (_soundScene != _scene)
            {
                _soundScene = _scene;
                _soundDonor = null;
            }
            if (_soundDonor == null)
            {
                // Candidates are tried in SoundNames order, looked up first in the scene's prefabs
                // and then in the prefab manager. The first ZSFX with an AudioSource and at least
                // one non-null clip among its first eight becomes the donor, and later effects
                // reuse it.
                foreach (string name in SoundNames)
                {
                    GameObject prefab = _scene.GetPrefab(name) ?? PrefabManager.Instance.GetPrefab(name);
                    if (prefab == null)
                    {
                        continue;
                    }
                    foreach (ZSFX candidate in prefab.GetComponentsInChildren<ZSFX>(true))
                    {
                        if (candidate.m_audioClips is { Length: > 0 } && candidate.GetComponent<AudioSource>() != null)
                        {
                            bool anyLoaded = false;
                            for (int i = 0; i < Math.Min(8, candidate.m_audioClips.Length); i++)
                            {
                                anyLoaded |= candidate.m_audioClips[i] != null;
                            }
                            if (anyLoaded)
                            {
                                _soundDonor = candidate;
                                Debug.Log("Beyond prophecy gift sound donor: " + name);
                                break;
                            }
                        }
                    }
                    if (_soundDonor != null)
                    {
                        break;
                    }
                }
            }
            // When nothing qualifies the donor stays null, so each later call in this scene
            // searches again.
            if (_soundDonor == null)
            {
                WarnSound("Checked native WishbonePing_near, OpenPortal and GUI button cues; no loaded sound donor was available. The gift visual continues.");
                return;
            }

            ZSFX donor = _soundDonor;
            AudioSource donorSource = donor.GetComponent<AudioSource>();
            AudioClip clip = null;
            // Uses the first non-null clip among the first eight, the same window the donor search
            // checked.
            for (int i = 0; i < Math.Min(8, donor.m_audioClips.Length); i++)
            {
                if (donor.m_audioClips[i] != null)
                {
                    clip = donor.m_audioClips[i];
                    break;
                }
            }
            if (clip == null)
            {
                return;
            }

            // A new object under the root, so destroying the root also removes the sound source.
            GameObject audioObject = new GameObject("Owned gift one-shot audio");
            audioObject.transform.SetParent(_root.transform, false);
            audioObject.transform.position = center;
            AudioSource source = audioObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            // Fully 3D with linear rolloff: full volume within 2 units, silent at 22.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.minDistance = 2f;
            source.maxDistance = 22f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.priority = 150;
            // Copies the donor's mixer routing. If the donor has none, a mixer group named SFX,
            // matched case-insensitively, is used instead.
            source.outputAudioMixerGroup = donorSource.outputAudioMixerGroup;
            source.reverbZoneMix = donorSource.reverbZoneMix;
            if (source.outputAudioMixerGroup == null && AudioMan.instance.m_masterMixer != null)
            {
                foreach (var group in AudioMan.instance.m_masterMixer.FindMatchingGroups(""))
                {
                    if (string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase))
                    {
                        source.outputAudioMixerGroup = group;
                        break;
                    }
                }
            }
            // With a mixer group the volume factor is 1. Without one, the SFX setting is applied
            // directly through its square root, so a setting of 0.25 gives 0.5.
            float mixerVolume = source.outputAudioMixerGroup != null ? 1f : Mathf.Sqrt(Mathf.Clamp01(AudioMan.GetSFXVolume()));
            _voice = audioObject.AddComponent<ZSFX>();
            _voice.m_playOnAwake = false;
            _voice.m_audioClips = new[] { clip };
            // A fixed stable hash identifies this sound, and it plays at most one source at a
            // time.
            _voice.m_hash = "mellarel.beyond.prophecy.gift".GetStableHashCode();
            _voice.m_maxConcurrentSources = 1;
            // The volumes take the donor's range in either order, clamped to 0..1 and scaled by
            // 0.55 and the mixer factor. A donor range of 0.8..1 with a mixer group gives
            // 0.44..0.55.
            _voice.m_minVol = Mathf.Clamp01(Mathf.Min(donor.m_minVol, donor.m_maxVol)) * .55f * mixerVolume;
            _voice.m_maxVol = Mathf.Clamp01(Mathf.Max(donor.m_minVol, donor.m_maxVol)) * .55f * mixerVolume;
            // Pitch takes the donor's range, ordered, and clamps it between 0.85 and Delay (1.2).
            _voice.m_minPitch = Mathf.Clamp(Mathf.Min(donor.m_minPitch, donor.m_maxPitch), .85f, Delay);
            _voice.m_maxPitch = Mathf.Clamp(Mathf.Max(donor.m_minPitch, donor.m_maxPitch), .85f, Delay);
            _voice.m_distanceReverb = false;
            _voice.m_useVibration = false;
            _voice.m_playThroughController = false;
        }

        /// <summary>
        /// Entry point for each animation step. Any exception is logged once and disposes the
        /// effect, so a broken frame doesn't keep throwing.
        /// </summary>
        internal void Tick()
        {
            try
            {
                TickVisual();
            }
            catch (Exception error)
            {
                WarnVisual("Animation stopped", error);
                Dispose();
            }
        }

        private void TickVisual()
        {
            if (_disposed)
            {
                return;
            }
            // Ends the effect once its root is gone, the scene it was created in is no longer
            // current, or there is no local player.
            if (_root == null || _visual == null || _scene == null || _scene != ZNetScene.instance || Player.m_localPlayer == null)
            {
                Dispose();
                return;
            }

            // The hard lifetime is 1.5 s, after the fade-out ends at 1.2 s; a negative elapsed
            // time also ends the effect.
            float elapsed = Time.unscaledTime - _started;
            if (elapsed < 0f || elapsed >= 1.5f)
            {
                Dispose();
                return;
            }

            float life = Mathf.Clamp01(elapsed / Delay);
            // Fade is a 0.12 s ramp in multiplied by a 0.18 s ramp out that ends at Delay. It is
            // 0.5 at 0.06 s, full from 0.12 to 1.02 s, 0.5 at 1.11 s and 0 from 1.2 s.
            float fade = Mathf.Clamp01(elapsed / .12f) * Mathf.Clamp01((Delay - elapsed) / .18f);
            Camera mainCamera = Utils.GetMainCamera();
            // Turn the visual horizontally towards the camera.
            if (mainCamera != null)
            {
                Vector3 toCamera = mainCamera.transform.position - _visual.transform.position;
                toCamera.y = 0;
                if (toCamera.sqrMagnitude > .001f)
                {
                    // With local forward pointing at the camera, the rings and quads in the local
                    // XY plane face it. When the camera is almost straight above or below, the
                    // last rotation is kept.
                    _visual.transform.rotation = Quaternion.LookRotation(toCamera, Vector3.up);
                }
            }
            // Short shafts shrink the aperture: the factor is 0.62 at height 0 and 1 from height 5
            // up. With growth over life, the aperture at height 0 ends at 0.62 × 1.08 ≈ 0.67.
            float shaftScale = Mathf.Lerp(.62f, 1f, Mathf.Clamp01(_shaftHeight / 5f));
            if (_aperture != null)
            {
                _aperture.transform.localScale = Vector3.one * shaftScale * Mathf.Lerp(.55f, 1.08f, Mathf.SmoothStep(0, 1, life));
            }

            // The host prediction is a finite gift-location lifetime, not a physical slide through geometry.
            float animated = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - .08f) / .68f));
            // The beam's lower end slides, smoothstepped, from the ceiling down to the anchor
            // between 0.08 s and 0.76 s. With a height of 8 it is at 4 at 0.42 s.
            float lowerY = Mathf.Lerp(_shaftHeight, 0f, animated);
            // Beam widths follow height: a height of 4 gives 0.5, heights of 8 or more give 1, and
            // very low ceilings are held at 0.18.
            float beamScale = Mathf.Clamp(_shaftHeight / 8f, .18f, 1f);
            // Below 0.25 units of clearance the shafts are hidden, the same threshold GlowAt uses.
            bool hasShaft = _shaftHeight >= .25f;
            if (_shaft != null)
            {
                _shaft.enabled = hasShaft;
                _shaft.SetPosition(0, Vector3.up * _shaftHeight);
                _shaft.SetPosition(1, Vector3.up * lowerY);
                _shaft.startWidth = 1.15f * beamScale;
                _shaft.endWidth = .32f * beamScale;
                _shaft.startColor = new Color(1f, .8f, .32f, .38f * fade);
                _shaft.endColor = new Color(1f, .85f, .45f, .70f * fade);
            }
            if (_core != null)
            {
                _core.enabled = hasShaft;
                _core.SetPosition(0, Vector3.up * _shaftHeight);
                _core.SetPosition(1, Vector3.up * lowerY);
                _core.startWidth = .18f * beamScale;
                _core.endWidth = .08f * beamScale;
                _core.startColor = new Color(.4f, .9f, 1f, .60f * fade);
                _core.endColor = new Color(.8f, .98f, 1f, fade);
            }
            // The cloud glows sit just under the shaft's top, and the tip glow rides the beam's
            // lower end.
            GlowAt(_cloud, 0f, _shaftHeight - .06f, 3.2f * beamScale, .58f * beamScale, new Color(1f, .83f, .42f, .64f * fade));
            GlowAt(_cloudLeft, -.68f * beamScale, _shaftHeight - .12f, 2.25f * beamScale, .76f * beamScale, new Color(.65f, .85f, 1f, .30f * fade));
            GlowAt(_cloudRight, .68f * beamScale, _shaftHeight - .12f, 2.25f * beamScale, .76f * beamScale, new Color(.65f, .85f, 1f, .30f * fade));
            GlowAt(_tip, 0f, lowerY, .55f * beamScale, .62f * beamScale, new Color(1f, .93f, .60f, fade));
            if (_gold != null)
            {
                _gold.startColor = _gold.endColor = new Color(1f, .75f, .22f, fade);
            }
            if (_cyan != null)
            {
                _cyan.startColor = _cyan.endColor = new Color(.4f, .9f, 1f, fade * .85f);
                // The cyan ring spins at 130 degrees per second about the facing axis.
                _cyan.transform.localRotation = Quaternion.Euler(0, 0, elapsed * 130f);
            }
            if (_light != null)
            {
                _light.intensity = 1.25f * fade;
            }
            if (_wispMaterial != null)
            {
                // Fading the shared wisp material dims the shafts, glow quads and particles
                // together, on top of their own colours.
                Tint(_wispMaterial, new Color(1, 1, 1, fade));
            }
            if (_voice != null)
            {
                // ZSFX owns SFXVolume/distance/mixer. The ratio applies only after that native calculation,
                // preserving both attenuation and the user/mute controls when the finite gift effect ends.
                _voice.SetVolumeModifier(Mathf.Clamp01((Delay - elapsed) / .18f));
            }
            // At most one wisp per 0.06 s, and none from 0.84 s on; a long frame still emits only
            // one.
            if (_wisps != null && elapsed < .84f && elapsed >= _nextWisp)
            {
                _nextWisp = elapsed + .06f;
                _wisps.Emit(1);
            }
        }

        /// <summary>
        /// Sets the colour only on whichever of the two names the material's shader has.
        /// </summary>
        private static void Tint(Material material, Color color)
        {
            foreach (string property in TintNames)
            {
                if (material.HasProperty(property))
                {
                    material.SetColor(property, color);
                }
            }
        }

        /// <summary>
        /// Rejects NaN and infinity in any component.
        /// </summary>
        private static bool Finite(Vector3 point)
        {
            return float.IsFinite(point.x) && float.IsFinite(point.y) && float.IsFinite(point.z);
        }

        /// <summary>
        /// Only the first sound warning is logged; later ones are dropped.
        /// </summary>
        private static void WarnSound(string message)
        {
            if (_warnedSound)
            {
                return;
            }
            _warnedSound = true;
            Debug.LogWarning("Beyond optional gift audio: " + message);
        }

        private static void WarnVisual(string context, Exception error)
        {
            if (_warnedVisual)
            {
                return;
            }
            _warnedVisual = true;
            // Logs only the innermost exception's message.
            Debug.LogWarning("Beyond gift visual " + context + ": " + error.GetBaseException().Message);
        }

        /// <summary>
        /// Only the motion component this effect created can trigger this. Clearing _root first
        /// makes Dispose skip destroying the root and release only the rest.
        /// </summary>
        internal void HostDestroyed(ProphecyGiftMotion motion)
        {
            // Unity fires OnDestroy while the finite effect GameObject is already being destroyed. Release
            // only handles here; do not recursively call Object.Destroy on the same root.
            if (ReferenceEquals(_motion, motion))
            {
                _root = null;
                Dispose();
            }
        }

        /// <summary>
        /// Repeated calls return at once. Cleanup runs in separate steps, each with its own catch,
        /// so a failure while stopping the sound doesn't stop the root or the assets from being
        /// destroyed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_motion != null)
            {
                // Clears the motion component's link back to this effect before anything is
                // destroyed.
                _motion.Owner = null;
            }
            try
            {
                if (_voice != null)
                {
                    AudioSource audioSource = _voice.GetComponent<AudioSource>();
                    if (audioSource != null)
                    {
                        audioSource.Stop();
                    }
                }
            }
            catch (Exception error)
            {
                WarnSound("Owned sound cleanup: " + error.GetBaseException().Message);
            }
            try
            {
                if (_root != null)
                {
                    // Deactivating hides everything at once, while Destroy itself takes effect at
                    // the end of the frame.
                    _root.SetActive(false);
                    UnityEngine.Object.Destroy(_root);
                }
            }
            catch (Exception error)
            {
                if (!_warnedVisual)
                {
                    _warnedVisual = true;
                    Debug.LogWarning("Beyond gift visual cleanup: " + error.GetBaseException().Message);
                }
            }
            // Materials, the mesh and the texture are not part of the hierarchy, so they are
            // destroyed one by one, each with its own catch.
            foreach (UnityEngine.Object asset in _assets)
            {
                try
                {
                    if (asset != null)
                    {
                        UnityEngine.Object.Destroy(asset);
                    }
                }
                catch (Exception error)
                {
                    if (!_warnedVisual)
                    {
                        _warnedVisual = true;
                        Debug.LogWarning("Beyond gift asset cleanup: " + error.GetBaseException().Message);
                    }
                }
            }
            // Cleared references make the remaining null checks skip these objects.
            _assets.Clear();
            _root = null;
            _visual = null;
            _aperture = null;
            _motion = null;
            _voice = null;
            _wisps = null;
            _light = null;
            _shaft = _core = null;
            _cloud = _cloudLeft = _cloudRight = _tip = null;
        }

        /// <summary>
        /// Donor search order; the first entry with a loaded clip wins.
        /// </summary>
        private static readonly string[] SoundNames = { "sfx_WishbonePing_near", "sfx_OpenPortal", "sfx_gui_button" };
        /// <summary>
        /// The colour property names that Tint and GlowAt write.
        /// </summary>
        private static readonly string[] TintNames = { "_TintColor", "_Color" };
        /// <summary>
        /// Probe offsets from the anchor in world units: the anchor itself and four points 0.75
        /// away along the world horizontal axes.
        /// </summary>
        private static readonly Vector3[] CeilingProbes = { Vector3.zero, Vector3.left * .75f, Vector3.right * .75f, Vector3.forward * .75f, Vector3.back * .75f };
    }
}
