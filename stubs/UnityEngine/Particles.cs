// Plain stand-in for the Unity engine (particle systems), written from this project's calls.
// Modules hold their settings (a module object is the system's own settings, as in the engine); emitted particles
// are kept in a list that GetParticles/SetParticles read and write. Nothing moves or is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }

            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMax { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            /// <summary>
            /// TwoCurves is read here from curveMax alone, scaled by curveMultiplier, while Unity
            /// blends between its min and max curves by lerpFactor. A curve mode with no curve
            /// gives curveMultiplier itself.
            /// </summary>
            public float Evaluate(float time, float lerpFactor = 1f) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                _ => curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : curveMultiplier,
            };

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public override string ToString() => mode == ParticleSystemCurveMode.TwoConstants ? $"{constantMin}..{constantMax}" : constantMax.ToString();
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            /// <summary>
            /// TwoGradients is read here from gradientMax alone, unlike Unity, which blends the min
            /// and max gradients.
            /// </summary>
            public Color Evaluate(float time) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, time),
                _ => gradientMax != null ? gradientMax.Evaluate(time) : colorMax,
            };

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public bool startSize3D { get; set; }
            public MinMaxCurve startSizeX { get; set; } = 1f;
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public bool startRotation3D { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public ParticleSystemCullingMode cullingMode { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
            public bool useUnscaledTime { get; set; }
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
            public MinMaxCurve x { get => size; set => size = value; }
            public MinMaxCurve y { get; set; } = 1f;
            public MinMaxCurve z { get; set; } = 1f;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public MinMaxCurve orbitalY { get; set; }
            public MinMaxCurve orbitalZ { get; set; }
            public MinMaxCurve radial { get; set; }
        }

        public sealed class CollisionModule
        {
            private readonly List<Transform> m_Planes = new List<Transform>();

            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public MinMaxCurve dampen { get; set; }
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; }
            public float minKillSpeed { get; set; }
            public float radiusScale { get; set; } = 1f;
            public bool sendCollisionMessages { get; set; }

            public void SetPlane(int index, Transform transform)
            {
                while (m_Planes.Count <= index) m_Planes.Add(null);
                m_Planes[index] = transform;
            }
        }

        public sealed class CustomDataModule
        {
            private readonly Dictionary<ParticleSystemCustomData, ParticleSystemCustomDataMode> m_Modes = new Dictionary<ParticleSystemCustomData, ParticleSystemCustomDataMode>();
            private readonly Dictionary<ParticleSystemCustomData, int> m_Counts = new Dictionary<ParticleSystemCustomData, int>();
            private readonly Dictionary<(ParticleSystemCustomData, int), MinMaxCurve> m_Vectors = new Dictionary<(ParticleSystemCustomData, int), MinMaxCurve>();
            private readonly Dictionary<ParticleSystemCustomData, MinMaxGradient> m_Colors = new Dictionary<ParticleSystemCustomData, MinMaxGradient>();

            public bool enabled { get; set; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => m_Modes.TryGetValue(stream, out var m) ? m : ParticleSystemCustomDataMode.Disabled;
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => m_Modes[stream] = mode;
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => m_Counts.TryGetValue(stream, out int c) ? c : 4;
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => m_Counts[stream] = count;
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => m_Vectors.TryGetValue((stream, component), out var v) ? v : default;
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => m_Vectors[(stream, component)] = curve;
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => m_Colors.TryGetValue(stream, out var c) ? c : Color.white;
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => m_Colors[stream] = gradient;
        }

        public sealed class SubEmittersModule
        {
            /// <summary>
            /// Nothing in this stub adds to this list, so subEmittersCount is always 0 and any
            /// GetSubEmitterSystem call throws ArgumentOutOfRangeException. Unity's module can be
            /// given sub-emitters.
            /// </summary>
            private readonly List<ParticleSystem> m_Systems = new List<ParticleSystem>();

            public bool enabled { get; set; }
            public int subEmittersCount => m_Systems.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => m_Systems[index];
        }

        public sealed class TextureSheetAnimationModule
        {
            private readonly List<Sprite> m_Sprites = new List<Sprite>();

            public bool enabled { get; set; }
            public ParticleSystemAnimationMode mode { get; set; }
            public ParticleSystemAnimationType animation { get; set; }
            public ParticleSystemAnimationTimeMode timeMode { get; set; }
            public ParticleSystemAnimationRowMode rowMode { get; set; }
            public int rowIndex { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public float fps { get; set; } = 30f;
            public Vector2 speedRange { get; set; } = new Vector2(0f, 1f);
            public MinMaxCurve frameOverTime { get; set; }
            public MinMaxCurve startFrame { get; set; }
            public float cycleCount { get; set; } = 1f;
            public Rendering.UVChannelFlags uvChannelMask { get; set; } = (Rendering.UVChannelFlags)(-1);
            public int spriteCount => m_Sprites.Count;
            public void AddSprite(Sprite sprite) => m_Sprites.Add(sprite);
            public Sprite GetSprite(int index) => m_Sprites[index];
        }

        public sealed class TriggerModule
        {
            public bool enabled { get; set; }
        }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
        }

        public sealed class LightsModule
        {
            public bool enabled { get; set; }
        }

        public struct EmitParams
        {
            internal bool m_PositionSet;
            private Vector3 m_Position;

            public Vector3 position { get => m_Position; set { m_Position = value; m_PositionSet = true; } }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public uint randomSeed { get; set; }
        }

        private readonly List<Particle> m_Particles = new List<Particle>();

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public CustomDataModule customData { get; } = new CustomDataModule();
        public SubEmittersModule subEmitters { get; } = new SubEmittersModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public TriggerModule trigger { get; } = new TriggerModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public LightsModule lights { get; } = new LightsModule();

        public bool isPlaying { get; private set; }
        public int particleCount => m_Particles.Count;
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;

        private void Awake() { if (main.playOnAwake) isPlaying = true; }

        public void Play() => Play(true);
        public void Play(bool withChildren) => ForSystems(withChildren, p => p.isPlaying = true);
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
            => ForSystems(withChildren, p =>
            {
                p.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_Particles.Clear();
            });
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => ForSystems(withChildren, p => p.m_Particles.Clear());
        /// <summary>
        /// Simulate does nothing in this stub: no time passes, no particles are emitted, aged or
        /// moved, and restart is ignored. Unity advances the system by t seconds.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true) { }

        private void ForSystems(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren) { action(this); return; }
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) action(p);
        }

        /// <summary>
        /// Each particle gets its lifetime, size and colour from the main module, but its velocity
        /// and rotation stay zero. It sits at the transform in World space and at the origin
        /// otherwise. In Unity it would also get startSpeed along a direction taken from the shape
        /// module. Emission stops at maxParticles: with maxParticles 1000 and 998 alive, Emit(5)
        /// adds 2.
        /// </summary>
        public void Emit(int count)
        {
            MainModule m = main;
            for (int i = 0; i < count && m_Particles.Count < m.maxParticles; i++)
            {
                float life = m.startLifetime.Evaluate(0f, Random.value);
                m_Particles.Add(new Particle
                {
                    position = m.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize = m.startSize.Evaluate(0f, Random.value),
                    startColor = m.startColor.Evaluate(Random.value),
                    randomSeed = (uint)(Random.value * int.MaxValue) + 1u,
                });
            }
        }

        /// <summary>
        /// Fields of emitParams that were never set are copied as zero here, giving a lifetime of
        /// 0, a size of 0 and a clear colour. Unity falls back to the main module's start values
        /// for any parameter that is not overridden. Only position falls back here, to the
        /// transform's. startSize3D, rotation3D and applyShapeToPosition are ignored.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            MainModule m = main;
            for (int i = 0; i < count && m_Particles.Count < m.maxParticles; i++)
                m_Particles.Add(new Particle
                {
                    position = emitParams.m_PositionSet ? emitParams.position : transform.position,
                    velocity = emitParams.velocity,
                    startLifetime = emitParams.startLifetime,
                    remainingLifetime = emitParams.startLifetime,
                    startSize = emitParams.startSize,
                    startColor = emitParams.startColor,
                    rotation = emitParams.rotation,
                    randomSeed = emitParams.randomSeed,
                });
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) m_Particles.Add(particles[i]);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        private readonly List<ParticleSystemVertexStream> m_Streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position };

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public Mesh mesh { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public bool allowRoll { get; set; } = true;

        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(m_Streams); }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { m_Streams.Clear(); m_Streams.AddRange(streams); }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemVertexStream { Position }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationTimeMode { Lifetime, Speed, FPS }
    public enum ParticleSystemAnimationRowMode { Custom, Random, MeshIndex }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
}

namespace UnityEngine.Rendering
{
    [Flags]
    public enum UVChannelFlags { UV0 = 1, UV1 = 2, UV2 = 4, UV3 = 8 }
}
