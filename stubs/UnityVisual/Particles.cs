// Stand-in for the Unity engine: particle systems and their modules, which keep their settings and simulate nothing.

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem
    {
        internal struct MainState
        {
            public bool loop, playOnAwake;
            public int maxParticles;
            public MinMaxCurve startLifetime, startSize, startSpeed;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemStopAction stopAction;
        }

        internal MainState m_Main = new MainState
        {
            loop = true, playOnAwake = true, maxParticles = 1000,
            startLifetime = 5f, startSize = 1f, startSpeed = 5f, startColor = Color.white,
            scalingMode = ParticleSystemScalingMode.Local,
        };
        internal bool m_EmissionEnabled = true;
        internal MinMaxCurve m_RateOverTime = 10f;
        internal bool m_ShapeEnabled = true;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal Vector3 m_ShapeScale = Vector3.one;
        internal bool m_VelocityEnabled;
        internal ParticleSystemSimulationSpace m_VelocitySpace;
        internal MinMaxCurve m_VelocityY;
        internal bool m_ColorOverLifetimeEnabled;
        internal MinMaxGradient m_ColorOverLifetime = Color.white;
        private bool m_Playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying => m_Playing;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Affected(withChildren)) system.m_Playing = true;
        }

        /// <summary>
        /// The stopBehavior argument is ignored in this stub. Both behaviours only mark the
        /// affected systems as not playing. In Unity, ClearAndStop removes the live particles,
        /// while StopEmitting lets them finish their lifetime.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Affected(withChildren)) system.m_Playing = false;
        }

        private ParticleSystem[] Affected(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>
        /// Emit has an empty body in this stub, so no particles are ever created, unlike Unity,
        /// which adds the given number of particles to the system.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system) => m_System = system;

            public bool loop { get => m_System.m_Main.loop; set => m_System.m_Main.loop = value; }
            public bool playOnAwake { get => m_System.m_Main.playOnAwake; set => m_System.m_Main.playOnAwake = value; }
            public int maxParticles { get => m_System.m_Main.maxParticles; set => m_System.m_Main.maxParticles = value; }
            public MinMaxCurve startLifetime { get => m_System.m_Main.startLifetime; set => m_System.m_Main.startLifetime = value; }
            public MinMaxCurve startSize { get => m_System.m_Main.startSize; set => m_System.m_Main.startSize = value; }
            public MinMaxCurve startSpeed { get => m_System.m_Main.startSpeed; set => m_System.m_Main.startSpeed = value; }
            public MinMaxGradient startColor { get => m_System.m_Main.startColor; set => m_System.m_Main.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_Main.simulationSpace; set => m_System.m_Main.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => m_System.m_Main.scalingMode; set => m_System.m_Main.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => m_System.m_Main.cullingMode; set => m_System.m_Main.cullingMode = value; }
            public ParticleSystemStopAction stopAction { get => m_System.m_Main.stopAction; set => m_System.m_Main.stopAction = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system) => m_System = system;

            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_System.m_RateOverTime; set => m_System.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system) => m_System = system;

            public bool enabled { get => m_System.m_ShapeEnabled; set => m_System.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_System.m_ShapeType; set => m_System.m_ShapeType = value; }
            public Vector3 scale { get => m_System.m_ShapeScale; set => m_System.m_ShapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            internal VelocityOverLifetimeModule(ParticleSystem system) => m_System = system;

            public bool enabled { get => m_System.m_VelocityEnabled; set => m_System.m_VelocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => m_System.m_VelocitySpace; set => m_System.m_VelocitySpace = value; }
            public MinMaxCurve y { get => m_System.m_VelocityY; set => m_System.m_VelocityY = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            internal ColorOverLifetimeModule(ParticleSystem system) => m_System = system;

            public bool enabled { get => m_System.m_ColorOverLifetimeEnabled; set => m_System.m_ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_System.m_ColorOverLifetime; set => m_System.m_ColorOverLifetime = value; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this = default;
                mode = ParticleSystemGradientMode.Color;
                colorMin = colorMax = color;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            // The single colour and gradient are the "max" ones, as in the engine.
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }
    }

    public partial class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])m_AlphaKeys.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }
}
