// Stands in for Unity's UnityEngine.Rendering enums and SubMeshDescriptor: plain values.
namespace UnityEngine.Rendering;

public enum IndexFormat
{
    UInt16,
    UInt32,
}

public enum ShadowCastingMode
{
    Off,
    On,
}

public enum RenderQueue
{
    Transparent = 3000,
}

/// One submesh's part of a mesh; only its bounds are asked for.
public struct SubMeshDescriptor
{
    public Bounds bounds { get; set; }
}
