// Plain stand-in for UnityEngine's particle system, gradients and curves, written from this
// project's calls. No particles are simulated: the modules keep their settings on the system,
// Play/Stop keep the playing state; gradients and curves keep their keys.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }

    /// <summary>Its renderer comes with it, as in Unity. The module structs read and write the fields below.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // main
        internal float m_duration = 5f;
        internal bool m_loop = true;
        internal bool m_playOnAwake = true;
        internal MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_gravityModifier = 0f;
        internal MinMaxGradient m_startColor = Color.white;
        internal int m_maxParticles = 1000;
        internal ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        // emission
        internal bool m_emissionEnabled = true;
        internal MinMaxCurve m_rateOverTime = 10f;
        internal Burst[] m_bursts = Array.Empty<Burst>();
        // shape
        internal bool m_shapeEnabled = true;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal float m_radius = 1f, m_angle = 25f, m_arc = 360f, m_radiusThickness = 1f;
        internal Vector3 m_shapePosition, m_shapeRotation, m_shapeScale = Vector3.one;
        // size / colour over lifetime
        internal bool m_sizeEnabled, m_colorEnabled;
        internal MinMaxCurve m_size = 1f;
        internal MinMaxGradient m_color = Color.white;
        // state
        internal bool m_playing = true;

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        public bool isPlaying => m_playing;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            m_playing = true;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_playing = false;
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        System.Collections.Generic.IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);

        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) => m_ps = ps;
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_simulationSpace; set => m_ps.m_simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => m_ps.m_gravityModifier; set => m_ps.m_gravityModifier = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) => m_ps = ps;
            public bool enabled { get => m_ps.m_emissionEnabled; set => m_ps.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            public int burstCount => m_ps.m_bursts.Length;
            public void SetBursts(Burst[] bursts) => m_ps.m_bursts = (Burst[])(bursts ?? Array.Empty<Burst>()).Clone();
            public int GetBursts(Burst[] bursts) { var n = Math.Min(bursts.Length, m_ps.m_bursts.Length); Array.Copy(m_ps.m_bursts, bursts, n); return n; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_ps;
            internal ShapeModule(ParticleSystem ps) => m_ps = ps;
            public bool enabled { get => m_ps.m_shapeEnabled; set => m_ps.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_ps.m_shapeType; set => m_ps.m_shapeType = value; }
            public float radius { get => m_ps.m_radius; set => m_ps.m_radius = value; }
            public float angle { get => m_ps.m_angle; set => m_ps.m_angle = value; }
            public float arc { get => m_ps.m_arc; set => m_ps.m_arc = value; }
            public float radiusThickness { get => m_ps.m_radiusThickness; set => m_ps.m_radiusThickness = value; }
            public Vector3 position { get => m_ps.m_shapePosition; set => m_ps.m_shapePosition = value; }
            public Vector3 rotation { get => m_ps.m_shapeRotation; set => m_ps.m_shapeRotation = value; }
            public Vector3 scale { get => m_ps.m_shapeScale; set => m_ps.m_shapeScale = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) => m_ps = ps;
            public bool enabled { get => m_ps.m_sizeEnabled; set => m_ps.m_sizeEnabled = value; }
            public MinMaxCurve size { get => m_ps.m_size; set => m_ps.m_size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => m_ps = ps;
            public bool enabled { get => m_ps.m_colorEnabled; set => m_ps.m_colorEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_color; set => m_ps.m_color = value; }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 0; curveMin = curveMax = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 0; curveMin = curveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0; curveMultiplier = multiplier; curveMin = null; curveMax = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradientMin = gradientMax = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradientMin = gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = default; gradientMin = null; gradientMax = gradient; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_colorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] m_alphaKeys = { new(1f, 0f), new(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = (value ?? Array.Empty<GradientColorKey>()).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = (value ?? Array.Empty<GradientAlphaKey>()).OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_keys;
        public AnimationCurve(params Keyframe[] keys) => m_keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray();
        public Keyframe[] keys { get => (Keyframe[])m_keys.Clone(); set => m_keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }
        public int length => m_keys.Length;
    }
}
