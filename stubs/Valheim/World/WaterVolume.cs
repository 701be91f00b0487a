// Stands in for the game's WaterVolume: a body of water with a flat surface at the height of its
// surface renderer (ZoneSystem's water level without one), over the ground its collider covers
// (everywhere without one). No waves.
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public MeshRenderer m_waterSurface;
    public Collider m_collider;

    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    public bool Covers(Vector3 point)
    {
        if (m_collider == null)
        {
            return true;
        }
        Bounds b = m_collider.bounds;
        return point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z;
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        if (m_waterSurface != null)
        {
            return m_waterSurface.transform.position.y;
        }
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -30f;
    }
}
