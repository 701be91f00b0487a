// Stands in for the game's Fish: it keeps the water level where it swims, taken each fixed step
// from the water volumes.
using UnityEngine;

public class Fish : MonoBehaviour
{
    public float m_inWater = -10000f;

    private void FixedUpdate() => SetLiquidLevel(Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water), LiquidType.Water, null);

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water)
        {
            m_inWater = level;
        }
    }
}
