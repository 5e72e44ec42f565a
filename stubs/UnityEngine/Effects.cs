// Stand-in for Unity's effects API (UnityEngine.ParticleSystemModule, LineRenderer, TrailRenderer,
// AnimationCurve, Gradient): the components hold their settings and record Play/Stop/Emit/Clear, nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    [Serializable]
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) m_Keys.AddRange(keys); m_Keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        public AnimationCurve() { }
        public Keyframe[] keys { get => m_Keys.ToArray(); set { m_Keys = new List<Keyframe>(value ?? new Keyframe[0]); m_Keys.Sort((a, b) => a.time.CompareTo(b.time)); } }
        public Keyframe this[int index] => m_Keys[index];
        public int length => m_Keys.Count;
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key) { m_Keys.Add(key); m_Keys.Sort((a, b) => a.time.CompareTo(b.time)); return m_Keys.IndexOf(key); }
        // Linear between keys (tangents are kept but not used).
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            for (int i = 1; i < m_Keys.Count; i++)
                if (time <= m_Keys[i].time) { var a = m_Keys[i - 1]; var b = m_Keys[i]; return Mathf.LerpUnclamped(a.value, b.value, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f); }
            return m_Keys[m_Keys.Count - 1].value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }

    [Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (colorKeys.Length > 0) { c = colorKeys[0].color; for (int i = 1; i < colorKeys.Length; i++) if (time >= colorKeys[i - 1].time) c = time >= colorKeys[i].time ? colorKeys[i].color : Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, (time - colorKeys[i - 1].time) / Mathf.Max(1e-6f, colorKeys[i].time - colorKeys[i - 1].time)); }
            if (alphaKeys.Length > 0) { a = alphaKeys[0].alpha; for (int i = 1; i < alphaKeys.Length; i++) if (time >= alphaKeys[i - 1].time) a = time >= alphaKeys[i].time ? alphaKeys[i].alpha : Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, (time - alphaKeys[i - 1].time) / Mathf.Max(1e-6f, alphaKeys[i].time - alphaKeys[i - 1].time)); }
            c.a = a; return c;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Positions.Length); Array.Copy(m_Positions, positions, n); return n; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        readonly List<Vector3> m_Points = new List<Vector3>();
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public int positionCount => m_Points.Count;
        /// <summary>Stand-in only: how many times Clear ran.</summary>
        public int clearCount { get; private set; }
        public void AddPosition(Vector3 position) => m_Points.Add(position);
        public Vector3 GetPosition(int index) => m_Points[index];
        public void SetPosition(int index, Vector3 position) => m_Points[index] = position;
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Points.Count); m_Points.CopyTo(0, positions, 0, n); return n; }
        public void Clear() { m_Points.Clear(); clearCount++; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Vector3 pivot { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Module settings live here; the module structs are handles onto them, as in the engine.
        internal sealed class Data : ICloneable
        {
            public object Clone() { var c = (Data)MemberwiseClone(); c.bursts = new List<Burst>(bursts); return c; }
            public float duration = 5f, startDelay, gravityModifier, simulationSpeed = 1f; public bool loop = true, playOnAwake = true, prewarm, useUnscaledTime;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f; public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local; public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction; public Transform customSimulationSpace; public bool startSize3D, startRotation3D;
            public bool shapeEnabled = true, emissionEnabled = true, volEnabled, colEnabled, solEnabled, trailsEnabled, noiseEnabled, limitEnabled, rotEnabled, collisionEnabled;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f; public Vector3 shapePos, shapeRot, shapeScale = Vector3.one;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; public List<Burst> bursts = new List<Burst>();
            public ParticleSystemSimulationSpace volSpace; public MinMaxCurve volX = 0f, volY = 0f, volZ = 0f, volSpeedMod = 1f;
            public MinMaxGradient colColor = Color.white; public MinMaxCurve solSize = 1f, rotZ = 0f, limitSpeed = 1f, noiseStrength = 1f; public float limitDampen, noiseFrequency = 0.5f;
            public float trailsRatio = 1f; public MinMaxCurve trailsLifetime = 1f, trailsWidth = 1f; public bool trailsWorld, trailsInheritColor = true, trailsDieWithParticles = true;
        }
        internal Data d = new Data();
        bool m_Playing, m_Emitting; int m_Count;
        /// <summary>Stand-in only: counts of Play/Stop/Clear calls and particles emitted by Emit.</summary>
        public int playCount { get; private set; }
        public int stopCount { get; private set; }
        public int clearCount { get; private set; }
        public int emittedCount { get; private set; }
        public bool isPlaying => m_Playing;
        public float time { get; set; }
        public uint randomSeed { get; set; }
        public void Play() => Play(true);
        public void Play(bool withChildren) { playCount++; m_Playing = m_Emitting = true; if (withChildren) foreach (var c in Children()) c.Play(false); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            stopCount++; m_Emitting = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { m_Count = 0; m_Playing = false; } else m_Playing = m_Count > 0;
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        public void Pause(bool withChildren = true) { }
        public void Clear(bool withChildren = true) { clearCount++; m_Count = 0; if (withChildren) foreach (var c in Children()) c.Clear(false); }
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { time = t; }
        public bool IsAlive(bool withChildren = true) => m_Playing || m_Count > 0;
        public void Emit(int count) { emittedCount += count; m_Count = Math.Min(d.maxParticles, m_Count + count); m_Playing = true; }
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
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startDelay { get => d.startDelay; set => d.startDelay = value.constant; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public bool startSize3D { get => d.startSize3D; set => d.startSize3D = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public bool startRotation3D { get => d.startRotation3D; set => d.startRotation3D = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value.constant; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public Transform customSimulationSpace { get => d.customSimulationSpace; set => d.customSimulationSpace = value; }
            public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
            public bool useUnscaledTime { get => d.useUnscaledTime; set => d.useUnscaledTime = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => d.stopAction; set => d.stopAction = value; }
        }
        public struct ShapeModule
        {
            readonly Data d; internal ShapeModule(Data d) { this.d = d; }
            public bool enabled { get => d.shapeEnabled; set => d.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float arc { get => d.arc; set => d.arc = value; }
            public Vector3 position { get => d.shapePos; set => d.shapePos = value; }
            public Vector3 rotation { get => d.shapeRot; set => d.shapeRot = value; }
            public Vector3 scale { get => d.shapeScale; set => d.shapeScale = value; }
        }
        public struct EmissionModule
        {
            readonly Data d; internal EmissionModule(Data d) { this.d = d; }
            public bool enabled { get => d.emissionEnabled; set => d.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) { d.bursts.Clear(); d.bursts.AddRange(bursts); }
            public void SetBursts(Burst[] bursts, int size) { d.bursts.Clear(); for (int i = 0; i < size; i++) d.bursts.Add(bursts[i]); }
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
            public float ratio { get => d.trailsRatio; set => d.trailsRatio = value; }
            public MinMaxCurve lifetime { get => d.trailsLifetime; set => d.trailsLifetime = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; mode = ParticleSystemCurveMode.Constant; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; mode = ParticleSystemCurveMode.TwoConstants; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; mode = ParticleSystemCurveMode.Curve; constantMax = multiplier; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { curveMultiplier = multiplier; curveMin = min; curve = max; mode = ParticleSystemCurveMode.TwoCurves; constantMax = multiplier; }
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Constant ? constantMax : mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) * 0.5f : curve != null ? curve.Evaluate(time) * curveMultiplier : constantMax;
            public float Evaluate(float time, float lerpFactor) => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, lerpFactor) : Evaluate(time);
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set { colorMin = colorMax = value; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = color; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient gradient) : this() { gradientMax = gradient; mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { gradientMin = min; gradientMax = max; mode = ParticleSystemGradientMode.TwoGradients; }
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient && gradientMax != null ? gradientMax.Evaluate(time) : colorMax;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get => (short)count.constantMin; set => count = new MinMaxCurve(value, maxCount); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(minCount, value); }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float time, short count) : this() { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, short minCount, short maxCount) : this() { this.time = time; count = new MinMaxCurve(minCount, maxCount); cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, MinMaxCurve count) : this() { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, float count) : this(time, new MinMaxCurve(count)) { }
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
            public uint randomSeed { get; set; }
        }
    }
}
