// Stands in for Unity's ParticleSystem: the modules are structs whose setters write through to the
// system, which keeps every value. Particles are a plain list: emitted by Emit, by the emission
// rate and by bursts while playing, each lives for its start lifetime and moves by its velocity
// (plus gravity) in EngineUpdate. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine;

[RequireComponent(typeof(ParticleSystemRenderer))]
public partial class ParticleSystem : Component
{
    private List<Particle> particles = new List<Particle>();
    private bool playing, emitting, started;
    // Seconds into the current cycle (below 0 during the start delay), where the last update's
    // bursts ended, and the part of a particle owed by the rate.
    private float cycle, burstsDone, owed;

    public bool isPlaying => playing;

    public bool isEmitting => emitting;

    public int particleCount => particles.Count;

    // How far through the cycle, 0 to 1.
    private float Progress => mainDuration > 0f ? Mathf.Clamp01(cycle / mainDuration) : 0f;

    private ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    public void Play(bool withChildren = true)
    {
        foreach (ParticleSystem ps in Family(withChildren))
        {
            if (!ps.playing)
            {
                ps.cycle = -ps.mainStartDelay.Pick(0f);
                ps.burstsDone = -1f;
            }
            ps.playing = ps.emitting = ps.started = true;
        }
    }

    /// Live particles play out, unless the behaviour clears them too.
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (ParticleSystem ps in Family(withChildren))
        {
            ps.playing = ps.emitting = false;
            ps.started = true;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
        }
    }

    public void Clear(bool withChildren = true)
    {
        foreach (ParticleSystem ps in Family(withChildren)) ps.particles.Clear();
    }

    public void Emit(int count)
    {
        for (int i = 0; i < count; i++) EmitOne(default);
    }

    /// The values set in emitParams replace the system's own.
    public void Emit(EmitParams emitParams, int count)
    {
        for (int i = 0; i < count; i++) EmitOne(emitParams);
    }

    private void EmitOne(EmitParams e)
    {
        if (particles.Count >= mainMaxParticles) return;
        float t = Progress;
        bool round = shapeType == ParticleSystemShapeType.Sphere || shapeType == ParticleSystemShapeType.Hemisphere
            || shapeType == ParticleSystemShapeType.HemisphereShell;
        Vector3 dir = round ? Random.onUnitSphere : Vector3.forward, at = shapePosition;
        if (mainSpace == ParticleSystemSimulationSpace.World)
        {
            dir = transform.rotation * dir;
            at = transform.TransformPoint(at);
        }
        float life = e.life ?? mainStartLifetime.Pick(t);
        particles.Add(new Particle
        {
            position = e.pos ?? at,
            velocity = e.vel ?? dir * mainStartSpeed.Pick(t),
            startLifetime = life,
            remainingLifetime = life,
            startSize = e.size ?? mainStartSize.Pick(t),
            startColor = e.color ?? mainStartColor.Pick(t),
        });
    }

    /// Copies the live particles into the array; returns how many were copied.
    public int GetParticles(Particle[] particles)
    {
        int n = Mathf.Min(particles.Length, this.particles.Count);
        this.particles.CopyTo(0, particles, 0, n);
        return n;
    }

    public void SetParticles(Particle[] particles, int size)
    {
        this.particles.Clear();
        for (int i = 0; i < size; i++) this.particles.Add(particles[i]);
    }

    internal override void EngineUpdate(float dt)
    {
        if (!started && mainPlayOnAwake) Play(false);
        started = true;
        Vector3 fall = Physics.gravity * mainGravity.Pick(0f) * dt;
        int kept = 0;
        for (int i = 0; i < particles.Count; i++)
        {
            Particle p = particles[i];
            p.remainingLifetime -= dt;
            if (p.remainingLifetime <= 0f) continue;
            p.velocity += fall;
            p.position += p.velocity * dt;
            particles[kept++] = p;
        }
        particles.RemoveRange(kept, particles.Count - kept);
        if (emitting)
        {
            cycle += dt;
            if (cycle >= 0f && emissionEnabled)
            {
                foreach (Burst b in bursts)
                {
                    if (b.time > burstsDone && b.time <= cycle) Emit((int)b.count.Pick(0f));
                }
                owed += emissionRate.Pick(Progress) * dt;
                Emit((int)owed);
                owed -= (int)owed;
            }
            burstsDone = cycle;
            if (cycle >= mainDuration)
            {
                if (mainLoop)
                {
                    cycle -= mainDuration;
                    burstsDone = -1f;
                }
                else
                {
                    emitting = false;
                }
            }
        }
        if (!emitting && particles.Count == 0) playing = false;
    }

    public struct Particle
    {
        public Vector3 position { get; set; }
        public Vector3 velocity { get; set; }
        public float startLifetime { get; set; }
        public float remainingLifetime { get; set; }
        public float startSize { get; set; }
        public Color32 startColor { get; set; }
    }

    public struct EmitParams
    {
        internal Vector3? pos, vel;
        internal float? life, size;
        internal Color32? color;

        public Vector3 position { get => pos ?? default; set => pos = value; }
        public Vector3 velocity { get => vel ?? default; set => vel = value; }
        public float startLifetime { get => life ?? 0f; set => life = value; }
        public float startSize { get => size ?? 0f; set => size = value; }
        public Color32 startColor { get => color ?? default; set => color = value; }
        public bool applyShapeToPosition { get; set; }
    }

    public struct Burst
    {
        public Burst(float _time, short _count)
        {
            time = _time;
            count = _count;
        }

        public float time { get; set; }
        public MinMaxCurve count { get; set; }
    }

    /// A constant, a random value between two constants, or a curve times a multiplier.
    public struct MinMaxCurve
    {
        private float min, max, multiplier;
        private AnimationCurve shape;

        public MinMaxCurve(float constant)
        {
            min = max = constant;
            multiplier = 1f;
            shape = null;
        }

        public MinMaxCurve(float min, float max)
        {
            this.min = min;
            this.max = max;
            multiplier = 1f;
            shape = null;
        }

        public MinMaxCurve(float multiplier, AnimationCurve curve)
        {
            min = max = 0f;
            this.multiplier = multiplier;
            shape = curve;
        }

        public float constant { get => max; set => min = max = value; }
        public float constantMin { get => min; set => min = value; }
        public float constantMax { get => max; set => max = value; }
        public AnimationCurve curve { get => shape; set => shape = value; }
        public float curveMultiplier { get => multiplier; set => multiplier = value; }

        // A value at t (0 to 1 through the cycle); random between two constants.
        internal float Pick(float t) => shape != null ? shape.Evaluate(t) * multiplier : min == max ? max : Random.Range(min, max);

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    /// A colour, a random colour between two, or a gradient.
    public struct MinMaxGradient
    {
        private Color min, max;
        private bool between;
        private Gradient shape;

        public MinMaxGradient(Color color)
        {
            min = max = color;
            between = false;
            shape = null;
        }

        public MinMaxGradient(Color min, Color max)
        {
            this.min = min;
            this.max = max;
            between = true;
            shape = null;
        }

        public MinMaxGradient(Gradient gradient)
        {
            min = max = Color.white;
            between = false;
            shape = gradient;
        }

        public Color color { get => max; set => min = max = value; }
        public Color colorMin { get => min; set => min = value; }
        public Color colorMax { get => max; set => max = value; }
        public Gradient gradient { get => shape; set => shape = value; }

        internal Color Pick(float t) => shape != null ? shape.Evaluate(t) : between ? Color.Lerp(min, max, Random.value) : max;

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }
}
