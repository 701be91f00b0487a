// Stands in for Unity's ParticleSystemRenderer and the ParticleSystem enums: kept values, nothing drawn.
namespace UnityEngine;

public enum ParticleSystemAnimationType
{
    WholeSheet,
}

public enum ParticleSystemInheritVelocityMode
{
    Initial,
    Current,
}

public enum ParticleSystemNoiseQuality
{
    Low,
    Medium,
    High,
}

public enum ParticleSystemRenderMode
{
    Billboard,
    Stretch,
    Mesh = 4,
}

public enum ParticleSystemRenderSpace
{
    View,
    Velocity = 4,
}

public enum ParticleSystemScalingMode
{
    Hierarchy,
    Local,
    Shape,
}

public enum ParticleSystemShapeType
{
    Sphere,
    Hemisphere = 2,
    HemisphereShell,
    Cone,
    Box,
    Circle = 10,
}

public enum ParticleSystemSimulationSpace
{
    Local,
    World,
}

public enum ParticleSystemSortMode
{
    None,
    Distance,
}

public enum ParticleSystemStopBehavior
{
    StopEmittingAndClear,
    StopEmitting,
}

public class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }

    public ParticleSystemRenderSpace alignment { get; set; }

    public ParticleSystemSortMode sortMode { get; set; }

    public Mesh mesh { get; set; }

    public Material trailMaterial { get; set; }

    public float lengthScale { get; set; } = 2f;

    public float velocityScale { get; set; }

    public float minParticleSize { get; set; }
}
