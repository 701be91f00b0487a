// Stands in for the game's Floating and LiquidType: liquid levels read from the water volumes
// (-10000 where there is none), and a body that floats: each fixed step it takes the level where
// it is, and under the surface its rigidbody's weight is borne and it is pushed up by its depth,
// its speed damped by the water.
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar,
    All = 10
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_force = 0.5f;
    public float m_damping = 1f;
    public Rigidbody m_body;
    public float m_waterLevel = -10000f;

    private void Awake()
    {
        if (m_body == null)
        {
            m_body = GetComponent<Rigidbody>();
        }
    }

    private void FixedUpdate()
    {
        SetLiquidLevel(GetLiquidLevel(transform.position, 1f, LiquidType.Water), LiquidType.Water, null);
        Bear(m_body, m_waterLevel + m_waterLevelOffset - transform.position.y, m_force, m_damping);
    }

    // Under the surface (depth > 0) the body's weight is borne, it is pushed up by its depth and its
    // speed is damped.
    internal static void Bear(Rigidbody body, float depth, float force, float damping)
    {
        if (body == null || depth <= 0f)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        Vector3 v = body.linearVelocity * Mathf.Max(0f, 1f - damping * dt);
        v.y += ((body.useGravity ? -Physics.gravity.y : 0f) + depth * force * 10f) * dt;
        body.linearVelocity = v;
    }

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water || type == LiquidType.All)
        {
            m_waterLevel = level;
        }
    }

    // The surface of the first water volume over the point; -10000 when none is.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar)
        {
            return -10000f;
        }
        WaterVolume volume = null;
        return GetWaterLevel(p, ref volume, waveFactor);
    }

    // Like GetLiquidLevel, trying the volume found last time first; gives back the volume found.
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut, float waveFactor = 1f)
    {
        if (previousAndOut == null || !previousAndOut.Covers(p))
        {
            previousAndOut = WaterVolume.Instances.Find(v => v != null && v.Covers(p));
        }
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p, waveFactor) : -10000f;
    }

    public static bool IsUnderWater(Vector3 p, ref WaterVolume previousAndOut) => p.y < GetWaterLevel(p, ref previousAndOut);
}
