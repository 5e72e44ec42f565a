// Stand-in for Unity's effects API (UnityEngine.ParticleSystemModule, LineRenderer, TrailRenderer,
// AnimationCurve, Gradient): the components hold their settings and record Play/Stop/Emit/Clear, nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    [Serializable]
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        /// <summary>
        /// The tangents are dropped, so every key here has flat zero tangents. Unity's Keyframe
        /// keeps inTangent and outTangent.
        /// </summary>
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) m_Keys.AddRange(keys); m_Keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        public AnimationCurve() { }
        public Keyframe this[int index] => m_Keys[index];
        public int length => m_Keys.Count;
    }

    /// <summary>
    /// The time argument is dropped, so the colour key keeps only its colour and the alpha key only
    /// its alpha. Unity's gradient keys keep their time.
    /// </summary>
    [Serializable] public struct GradientColorKey { public Color color; public GradientColorKey(Color col, float time) { color = col; } }
    [Serializable] public struct GradientAlphaKey { public float alpha; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; } }

    [Serializable]
    public class Gradient
    {
        /// <summary>
        /// Nothing is stored, so the keys given here cannot be read back. Unity's Gradient keeps
        /// the keys it is given.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
        /// <summary>Stand-in only: how many times Clear ran.</summary>
        public int clearCount { get; private set; }
        /// <summary>
        /// The position is dropped and no trail is built. Unity's TrailRenderer appends it to the
        /// trail.
        /// </summary>
        public void AddPosition(Vector3 position) { }
        public void Clear() { clearCount++; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Module settings live here; the module structs are handles onto them, as in the engine.
        internal sealed class Data : ICloneable
        {
            public object Clone() { var c = (Data)MemberwiseClone(); c.bursts = new List<Burst>(bursts); return c; }
            public float duration = 5f, gravityModifier; public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f; public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local; public int maxParticles = 1000;
            public bool shapeEnabled = true, volEnabled, colEnabled, solEnabled, trailsEnabled;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f, radiusThickness = 1f, angle = 25f; public Vector3 shapePos, shapeRot;
            public MinMaxCurve rateOverTime = 10f; public List<Burst> bursts = new List<Burst>();
            public ParticleSystemSimulationSpace volSpace; public MinMaxCurve volX = 0f, volY = 0f, volZ = 0f;
            public MinMaxGradient colColor = Color.white; public MinMaxCurve solSize = 1f;
        }
        internal Data d = new Data();
        int m_Count;
        /// <summary>Stand-in only: counts of Play/Stop/Clear calls and particles emitted by Emit.</summary>
        public int playCount { get; private set; }
        public int stopCount { get; private set; }
        public int clearCount { get; private set; }
        public int emittedCount { get; private set; }
        public void Play() => Play(true);
        public void Play(bool withChildren) { playCount++; if (withChildren) foreach (var c in Children()) c.Play(false); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            stopCount++; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { m_Count = 0; }
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        public void Clear(bool withChildren = true) { clearCount++; m_Count = 0; if (withChildren) foreach (var c in Children()) c.Clear(false); }
        public void Emit(int count) { emittedCount += count; m_Count = Math.Min(d.maxParticles, m_Count + count); }
        /// <summary>
        /// The emit parameters are ignored, so a position or velocity set on them is lost. Unity
        /// uses them to override the emitted particles' settings.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);
        IEnumerable<ParticleSystem> Children() { foreach (var ps in gameObject.GetComponentsInChildren<ParticleSystem>(true)) if (ps != this) yield return ps; }

        public MainModule main => new MainModule(d);
        public ShapeModule shape => new ShapeModule(d);
        public EmissionModule emission => new EmissionModule(d);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(d);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(d);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(d);
        public TrailModule trails => new TrailModule(d);

        public struct MainModule
        {
            readonly Data d; internal MainModule(Data d) { this.d = d; }
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            /// <summary>
            /// Only the constant is kept, so a curve or a range given here reads back as a plain
            /// constant. Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value.constant; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
        }
        public struct ShapeModule
        {
            readonly Data d; internal ShapeModule(Data d) { this.d = d; }
            public bool enabled { get => d.shapeEnabled; set => d.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public Vector3 position { get => d.shapePos; set => d.shapePos = value; }
            public Vector3 rotation { get => d.shapeRot; set => d.shapeRot = value; }
        }
        public struct EmissionModule
        {
            readonly Data d; internal EmissionModule(Data d) { this.d = d; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) { d.bursts.Clear(); d.bursts.AddRange(bursts); }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly Data d; internal VelocityOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.volEnabled; set => d.volEnabled = value; }
            public ParticleSystemSimulationSpace space { get => d.volSpace; set => d.volSpace = value; }
            public MinMaxCurve x { get => d.volX; set => d.volX = value; }
            public MinMaxCurve y { get => d.volY; set => d.volY = value; }
            public MinMaxCurve z { get => d.volZ; set => d.volZ = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly Data d; internal ColorOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.colEnabled; set => d.colEnabled = value; }
            public MinMaxGradient color { get => d.colColor; set => d.colColor = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly Data d; internal SizeOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.solEnabled; set => d.solEnabled = value; }
            public MinMaxCurve size { get => d.solSize; set => d.solSize = value; }
        }
        public struct TrailModule
        {
            readonly Data d; internal TrailModule(Data d) { this.d = d; }
            public bool enabled { get => d.trailsEnabled; set => d.trailsEnabled = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public float constant { get => constantMax; set { constantMax = value; } }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            /// <summary>
            /// The minimum is dropped, and the curve constructor below keeps only its multiplier.
            /// Unity keeps constantMin and the curve.
            /// </summary>
            public MinMaxCurve(float min, float max) : this() { constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { constantMax = multiplier; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public Color color { get => colorMax; set { colorMin = colorMax = value; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = color; }
            /// <summary>
            /// The gradient is dropped and both colours become white. Unity's MinMaxGradient keeps
            /// the gradient.
            /// </summary>
            public MinMaxGradient(Gradient gradient) : this() { colorMin = colorMax = Color.white; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct Burst
        {
            /// <summary>
            /// Time and count are dropped. Unity's Burst keeps them.
            /// </summary>
            public Burst(float time, short count) : this() { }
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }
}
