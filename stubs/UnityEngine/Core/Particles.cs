// Stand-in for Unity's UnityEngine.ParticleSystem (+ modules, MinMaxCurve/Gradient, ParticleSystemRenderer): keeps settings and play state, simulates nothing.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemShapeMultiModeValue { Random, Loop, PingPong, BurstSpread }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemShapeType
    {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// A negative value means the stamp is not set. Unlike Unity, which tracks live particles,
        /// play state here comes only from these two Time.time stamps and the settings.
        /// </summary>
        private float m_playedAt = -1f, m_stoppedAt = -1f;
        internal Settings s = new Settings();

        internal sealed class Settings
        {
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true, prewarm, startSize3D, startRotation3D, useUnscaledTime;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public MinMaxCurve startDelay = 0f, startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool emission = true, shape = true, colorOverLifetime, sizeOverLifetime, velocityOverLifetime, rotationOverLifetime;
            public bool limitVelocity, noise, textureSheet, trails;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, arc = 360f, radiusThickness = 1f, randomDirectionAmount, randomPositionAmount;
            public bool colorBySpeed;
            public MinMaxGradient speedColor = Color.white, trailColor = Color.white;
            public ParticleSystemShapeMultiModeValue arcMode;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
            public Mesh shapeMesh;
            public SkinnedMeshRenderer skinnedMeshRenderer;
            public MinMaxGradient lifeColor = Color.white, colorOverTrail = Color.white;
            public MinMaxCurve size = 1f, sizeX = 1f, sizeY = 1f, sizeZ = 1f;
            public bool sizeSeparate, rotSeparate, limitSeparate;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f, speedModifier = 1f;
            public ParticleSystemSimulationSpace velSpace;
            public MinMaxCurve rotX = 0f, rotY = 0f, rotZ = 0f;
            public MinMaxCurve limit = 1f;
            public float dampen;
            public MinMaxCurve noiseStrength = 1f, scrollSpeed = 0f;
            public float noiseFrequency = 0.5f;
            public bool noiseDamping = true;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public ParticleSystemAnimationType animation;
            public ParticleSystemAnimationMode sheetMode;
            public MinMaxCurve frameOverTime = 0f;
            public float trailRatio = 1f, trailMinVertex = 0.2f;
            public MinMaxCurve trailLifetime = 1f, widthOverTrail = 1f;
            public bool dieWithParticles = true, inheritParticleColor = true;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public TrailModule trails => new TrailModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);

        /// <summary>
        /// Reads only the constant fields, so a curve-mode startLifetime counts as 0 in this stub,
        /// while Unity uses the real particle lifetimes.
        /// </summary>
        private float Lifetime => Math.Max(s.startLifetime.constantMax, s.startLifetime.constant);
        private float Elapsed => Time.time - m_playedAt;

        /// <summary>
        /// Derived from Time.time, so simulationSpeed, useUnscaledTime and startDelay have no
        /// effect here, unlike Unity. For example, a looping system with duration 5 played 12 s ago
        /// reports 2.
        /// </summary>
        public float time => m_playedAt < 0f ? 0f : s.loop ? Elapsed % Math.Max(s.duration, 1E-6f) : Math.Min(Elapsed, s.duration);
        /// <summary>
        /// Unity stays playing while particles remain. This stub stays true for duration plus
        /// Lifetime while not stopped, or forever when looping. After Stop it stays true only for
        /// the estimated Lifetime seconds.
        /// </summary>
        public bool isPlaying => m_playedAt >= 0f && (m_stoppedAt < 0f ? s.loop || Elapsed < s.duration + Lifetime : Time.time - m_stoppedAt < Lifetime);
        public bool isEmitting => m_playedAt >= 0f && m_stoppedAt < 0f && (s.loop || Elapsed < s.duration);

        private void OnEnable()
        {
            if (s.playOnAwake) Play(false);
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                if (p.m_playedAt < 0f || p.m_stoppedAt >= 0f) p.m_playedAt = Time.time;
                p.m_stoppedAt = -1f;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                if (p.m_playedAt < 0f) continue;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_playedAt = -1f;
                else if (p.m_stoppedAt < 0f) p.m_stoppedAt = Time.time;
            }
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// Only a stopped system is reset to not played, and a playing one is left unchanged. Unity
        /// removes the live particles in both cases and keeps a playing system emitting.
        /// </summary>
        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                if (p.m_stoppedAt >= 0f) p.m_playedAt = -1f;
            }
        }

        /// <summary>
        /// The count is ignored and no particles are created, unlike Unity. An idle system is only
        /// marked as played and stopped at once, so isPlaying reports it for Lifetime seconds.
        /// </summary>
        public void Emit(int count)
        {
            if (m_playedAt < 0f)
            {
                m_playedAt = Time.time;
                m_stoppedAt = Time.time;
            }
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval)
                : this(time, new MinMaxCurve(minCount, maxCount))
            {
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
            }
            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(ParticleSystem p) { s = p.s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
            public bool startRotation3D { get => s.startRotation3D; set => s.startRotation3D = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve startRotationX { get => s.startRotationX; set => s.startRotationX = value; }
            public MinMaxCurve startRotationY { get => s.startRotationY; set => s.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => s.startRotationZ; set => s.startRotationZ = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.emission; set => s.emission = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.shape; set => s.shape = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float arc { get => s.arc; set => s.arc = value; }
            public ParticleSystemShapeMultiModeValue arcMode { get => s.arcMode; set => s.arcMode = value; }
            public float randomPositionAmount { get => s.randomPositionAmount; set => s.randomPositionAmount = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public Mesh mesh { get => s.shapeMesh; set => s.shapeMesh = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.skinnedMeshRenderer; set => s.skinnedMeshRenderer = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
            public MinMaxGradient color { get => s.lifeColor; set => s.lifeColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Settings s;
            internal SizeOverLifetimeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
            public bool separateAxes { get => s.sizeSeparate; set => s.sizeSeparate = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
            public MinMaxCurve x { get => s.sizeX; set => s.sizeX = value; }
            public MinMaxCurve y { get => s.sizeY; set => s.sizeY = value; }
            public MinMaxCurve z { get => s.sizeZ; set => s.sizeZ = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.velocityOverLifetime; set => s.velocityOverLifetime = value; }
            public ParticleSystemSimulationSpace space { get => s.velSpace; set => s.velSpace = value; }
            public MinMaxCurve x { get => s.velX; set => s.velX = value; }
            public MinMaxCurve y { get => s.velY; set => s.velY = value; }
            public MinMaxCurve z { get => s.velZ; set => s.velZ = value; }
            public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value; }
            public MinMaxCurve radial { get => s.radial; set => s.radial = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly Settings s;
            internal RotationOverLifetimeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.rotationOverLifetime; set => s.rotationOverLifetime = value; }
            public bool separateAxes { get => s.rotSeparate; set => s.rotSeparate = value; }
            public MinMaxCurve x { get => s.rotX; set => s.rotX = value; }
            public MinMaxCurve y { get => s.rotY; set => s.rotY = value; }
            public MinMaxCurve z { get => s.rotZ; set => s.rotZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.limitVelocity; set => s.limitVelocity = value; }
            public bool separateAxes { get => s.limitSeparate; set => s.limitSeparate = value; }
            public MinMaxCurve limit { get => s.limit; set => s.limit = value; }
            public float dampen { get => s.dampen; set => s.dampen = value; }
        }

        public struct NoiseModule
        {
            private readonly Settings s;
            internal NoiseModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.noise; set => s.noise = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public bool damping { get => s.noiseDamping; set => s.noiseDamping = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly Settings s;
            internal TextureSheetAnimationModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.textureSheet; set => s.textureSheet = value; }
            public ParticleSystemAnimationMode mode { get => s.sheetMode; set => s.sheetMode = value; }
            public ParticleSystemAnimationType animation { get => s.animation; set => s.animation = value; }
            public int numTilesX { get => s.numTilesX; set => s.numTilesX = value; }
            public int numTilesY { get => s.numTilesY; set => s.numTilesY = value; }
            public int cycleCount { get => s.cycleCount; set => s.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; }
        }

        public struct TrailModule
        {
            private readonly Settings s;
            internal TrailModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.trails; set => s.trails = value; }
            public float ratio { get => s.trailRatio; set => s.trailRatio = value; }
            public MinMaxCurve lifetime { get => s.trailLifetime; set => s.trailLifetime = value; }
            public float minVertexDistance { get => s.trailMinVertex; set => s.trailMinVertex = value; }
            public MinMaxCurve widthOverTrail { get => s.widthOverTrail; set => s.widthOverTrail = value; }
            public MinMaxGradient colorOverTrail { get => s.colorOverTrail; set => s.colorOverTrail = value; }
            public MinMaxGradient colorOverLifetime { get => s.trailColor; set => s.trailColor = value; }
            public bool dieWithParticles { get => s.dieWithParticles; set => s.dieWithParticles = value; }
            public bool inheritParticleColor { get => s.inheritParticleColor; set => s.inheritParticleColor = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly Settings s;
            internal ColorBySpeedModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.colorBySpeed; set => s.colorBySpeed = value; }
            public MinMaxGradient color { get => s.speedColor; set => s.speedColor = value; }
        }
    }
}
