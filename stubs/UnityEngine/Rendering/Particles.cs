// Stand-in for Unity's particle system, curves and gradients, written from the plugin's calls: not the engine. The system
// simulates lazily: each query first advances it in fixed 1/60 s steps up to Time.time (emission, lifetime, start values,
// box shape, velocity over lifetime). Noise, rotation by speed and colour over lifetime are kept as settings only.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's particle types for the plugin's calls; culling mode has no effect here, so the
/// system keeps simulating whatever its setting, unlike Unity, where Pause modes stop simulation
/// while no camera sees it.
/// </summary>
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
public enum ParticleSystemNoiseQuality { Low, Medium, High }
public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }
public enum ParticleSystemGradientMode { Color, Gradient, TwoColors }
public enum ParticleSystemVertexStream { Position, Normal, Color = 3, UV, StableRandomX = 44 }

public struct Keyframe
{
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}

public sealed class AnimationCurve
{
    internal Keyframe[] k;
    public AnimationCurve(params Keyframe[] keys) { k = (Keyframe[])(keys ?? Array.Empty<Keyframe>()).Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); }
    // Cubic Hermite between the surrounding keys; clamped outside them; an infinite tangent holds the left value.
    public float Evaluate(float time)
    {
        if (k.Length == 0) return 0;
        if (time <= k[0].time) return k[0].value;
        if (time >= k[^1].time) return k[^1].value;
        int i = 0;
        while (k[i + 1].time <= time) i++;
        Keyframe a = k[i], b = k[i + 1];
        if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
        float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (3 * s2 - 2 * s3) * b.value + (s3 - s2) * dt * b.inTangent;
    }
}

public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

public sealed class Gradient
{
    GradientColorKey[] colorKeys = { new(Color.white, 0), new(Color.white, 1) };
    GradientAlphaKey[] alphaKeys = { new(1, 0), new(1, 1) };
    /// <summary>
    /// SetKeys keeps the arrays it is given, so later changes to them alter this gradient, unlike
    /// Unity, which copies the keys.
    /// </summary>
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    // Linear between keys, clamped outside them.
    static float At<T>(T[] keys, Func<T, float> at, Func<T, float> val, float t)
    {
        if (keys.Length == 0) return 1;
        int i = 0;
        while (i + 1 < keys.Length && at(keys[i + 1]) < t) i++;
        if (t <= at(keys[i]) || i + 1 == keys.Length) return val(keys[i]);
        float f = (t - at(keys[i])) / Math.Max(1e-6f, at(keys[i + 1]) - at(keys[i]));
        return val(keys[i]) + (val(keys[i + 1]) - val(keys[i])) * f;
    }
    public Color Evaluate(float time) => new Color(At(colorKeys, k => k.time, k => k.color.r, time), At(colorKeys, k => k.time, k => k.color.g, time),
        At(colorKeys, k => k.time, k => k.color.b, time), At(alphaKeys, k => k.time, k => k.alpha, time));
}

public sealed class ParticleSystem : Component
{
    public struct Particle
    {
        public Vector3 position, velocity;
        public float remainingLifetime, startLifetime, startSize, rotation;
        public Color32 startColor;
        public uint randomSeed;
    }

    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode;
        public float constant, constantMin, constantMax, curveMultiplier;
        public AnimationCurve curve;
        public MinMaxCurve(float constant) : this() { this.constant = constant; }
        public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        public float Evaluate(float time, float lerpFactor) => mode switch
        {
            ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerpFactor,
            ParticleSystemCurveMode.Curve => (curve?.Evaluate(time) ?? 0) * curveMultiplier,
            _ => constant,
        };
    }

    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color color, colorMin, colorMax;
        public Gradient gradient;
        public MinMaxGradient(Color color) : this() { this.color = color; }
        public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        public Color Evaluate(float time, float lerpFactor) => mode switch
        {
            ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
            ParticleSystemGradientMode.Gradient => gradient?.Evaluate(time) ?? Color.white,
            _ => color,
        };
    }

    // Modules are views of the system's settings: a copy writes through, as in Unity.
    public sealed class MainModule
    {
        public float duration = 5;
        public bool loop = true, prewarm, playOnAwake = true;
        public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, startRotation = 0;
        public MinMaxGradient startColor = Color.white;
        public int maxParticles = 1000;
        public ParticleSystemSimulationSpace simulationSpace;
        public ParticleSystemCullingMode cullingMode;
    }
    public sealed class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10; }
    public sealed class ShapeModule { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public Vector3 scale = Vector3.one; }
    public sealed class VelocityOverLifetimeModule { public bool enabled; public MinMaxCurve x, y, z; public ParticleSystemSimulationSpace space; }
    public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1; }
    public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
    public sealed class RotationBySpeedModule { public bool enabled; public MinMaxCurve z; public Vector2 range = new Vector2(0, 1); }
    public sealed class NoiseModule
    {
        public bool enabled;
        public MinMaxCurve strength = 1, rotationAmount = 0;
        public float frequency = .5f;
        public MinMaxCurve scrollSpeed = 0;
        public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
    }

    static int seeds;
    System.Random rng = new System.Random(++seeds);
    MainModule mainM = new();
    EmissionModule emissionM = new();
    ShapeModule shapeM = new();
    VelocityOverLifetimeModule velocityM = new();
    SizeOverLifetimeModule sizeM = new();
    ColorOverLifetimeModule colorM = new();
    RotationBySpeedModule rotationM = new();
    NoiseModule noiseM = new();
    readonly List<Particle> live = new();
    bool playing, emitting, paused, awake;
    float clock = Time.time, age, owed;
    const float Step = 1f / 60f;
    T Dup<T>(T m) => (T)typeof(T).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(m, null);
    internal override void OnCloned()
    {
        rng = new System.Random(++seeds); mainM = Dup(mainM); emissionM = Dup(emissionM); shapeM = Dup(shapeM); velocityM = Dup(velocityM);
        sizeM = Dup(sizeM); colorM = Dup(colorM); rotationM = Dup(rotationM); noiseM = Dup(noiseM);
    }

    // The renderer that Unity adds with the system is added on first use.
    T Use<T>(T module)
    {
        if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        return module;
    }
    public MainModule main => Use(mainM);
    public EmissionModule emission => Use(emissionM);
    public ShapeModule shape => Use(shapeM);
    public VelocityOverLifetimeModule velocityOverLifetime => Use(velocityM);
    public SizeOverLifetimeModule sizeOverLifetime => Use(sizeM);
    public ColorOverLifetimeModule colorOverLifetime => Use(colorM);
    public RotationBySpeedModule rotationBySpeed => Use(rotationM);
    public NoiseModule noise => Use(noiseM);

    public bool isPlaying { get { Advance(); return playing; } }
    public int particleCount { get { Advance(); return live.Count; } }

    void Advance()
    {
        Use(0);
        float now = Time.time;
        if (!awake) { awake = true; if (mainM.playOnAwake) Begin(); }
        if (paused) { clock = now; return; }
        while (clock + Step <= now + 1e-5f) { Simulate(Step); clock += Step; }
    }
    void Begin()
    {
        playing = emitting = true; age = 0; owed = 0;
        if (mainM.prewarm && mainM.loop) for (float t = 0; t < mainM.duration; t += Step) Simulate(Step);
    }
    void Simulate(float dt)
    {
        if (!playing && live.Count == 0) return;
        for (int i = live.Count - 1; i >= 0; i--)
        {
            var p = live[i];
            p.remainingLifetime -= dt;
            if (p.remainingLifetime <= 0) { live.RemoveAt(i); continue; }
            var v = p.velocity;
            if (velocityM.enabled)
            {
                float t = 1 - p.remainingLifetime / p.startLifetime, r = (p.randomSeed % 1000) / 1000f;
                var extra = new Vector3(velocityM.x.Evaluate(t, r), velocityM.y.Evaluate(t, r), velocityM.z.Evaluate(t, r));
                if (velocityM.space != mainM.simulationSpace)
                    extra = velocityM.space == ParticleSystemSimulationSpace.Local ? transform.TransformDirection(extra) : transform.InverseTransformDirection(extra);
                v += extra;
            }
            p.position += v * dt;
            live[i] = p;
        }
        if (!playing) return;
        age += dt;
        if (emitting && emissionM.enabled)
        {
            owed += emissionM.rateOverTime.Evaluate(age / mainM.duration, (float)rng.NextDouble()) * dt;
            for (; owed >= 1; owed--) Spawn();
        }
        if (age >= mainM.duration)
        {
            if (mainM.loop) age -= mainM.duration;
            else { emitting = false; if (live.Count == 0) playing = false; }
        }
    }
    float R() => (float)rng.NextDouble();
    void Spawn()
    {
        if (live.Count >= mainM.maxParticles) return;
        Vector3 pos = Vector3.zero, dir = Vector3.forward;
        // Only a Box shape moves the spawn point in this stub; every other shape, the default Cone
        // included, emits from the origin straight along +Z, unlike Unity, which spreads start
        // positions and directions over the shape.
        if (shapeM.enabled && shapeM.shapeType == ParticleSystemShapeType.Box)
        {
            var s = shapeM.scale;
            pos = new Vector3((R() - .5f) * s.x, (R() - .5f) * s.y, (R() - .5f) * s.z);
        }
        float t = age / mainM.duration;
        var p = new Particle
        {
            startLifetime = mainM.startLifetime.Evaluate(t, R()),
            startSize = mainM.startSize.Evaluate(t, R()),
            rotation = mainM.startRotation.Evaluate(t, R()) * (180f / MathF.PI),
            startColor = mainM.startColor.Evaluate(t, R()),
            randomSeed = (uint)rng.Next(),
            velocity = dir * mainM.startSpeed.Evaluate(t, R()),
            position = pos,
        };
        if (mainM.simulationSpace == ParticleSystemSimulationSpace.World) { p.position = transform.TransformPoint(pos); p.velocity = transform.TransformDirection(p.velocity); }
        p.remainingLifetime = p.startLifetime;
        if (p.startLifetime > 0) live.Add(p);
    }

    /// <summary>
    /// withChildren is ignored, so only this system starts, unlike Unity, which also plays the
    /// particle systems on child objects.
    /// </summary>
    public void Play(bool withChildren = true)
    {
        Advance();
        paused = false;
        if (!playing || !emitting) Begin();
    }
    /// <summary>
    /// withChildren is ignored, so only this system stops, unlike Unity, which also stops the
    /// particle systems on child objects.
    /// </summary>
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        Advance();
        playing = emitting = false; paused = false;
        if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) live.Clear();
    }
    public int GetParticles(Particle[] particles) { Advance(); int n = Math.Min(particles.Length, live.Count); live.CopyTo(0, particles, 0, n); return n; }
    public void SetParticles(Particle[] particles, int size) { Advance(); live.Clear(); for (int i = 0; i < size && i < particles.Length; i++) live.Add(particles[i]); }
    internal List<Particle> Live() { Advance(); return live; }
}

public sealed class ParticleSystemRenderer : Renderer
{
    /// <summary>
    /// The list is ignored in this stub, unlike Unity, which uses it to choose the vertex data
    /// built for each particle.
    /// </summary>
    public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) {}
    // The box around the live particles, each padded by its size.
    internal override Matrix4x4 Space
    {
        get { var s = GetComponent<ParticleSystem>(); return s && s.main.simulationSpace == ParticleSystemSimulationSpace.World ? Matrix4x4.identity : transform.localToWorldMatrix; }
    }
    internal override Bounds? Local()
    {
        var s = GetComponent<ParticleSystem>();
        if (!s || s.Live().Count == 0) return null;
        Vector3 min = default, max = default;
        bool any = false;
        foreach (var p in s.Live())
        {
            var h = Vector3.one * (p.startSize * .5f);
            if (!any) { min = p.position - h; max = p.position + h; any = true; }
            else { min = Vector3.Min(min, p.position - h); max = Vector3.Max(max, p.position + h); }
        }
        return new Bounds((min + max) * .5f, max - min);
    }
}
