using UnityEngine;

namespace LoreAccurateDemigods.Tests
{
    // The sea for the Njord tests: the water level raised, everywhere or over one stretch of ground.
    internal static class NjordDeepSea
    {
        /// <summary>
        /// Raises the sea to the level over the whole world, or only over the area given (a water
        /// volume whose surface is at that level, the world's water level left below the ground).
        /// </summary>
        public static void Raise(float level, Bounds? only = null)
        {
            GameObject sea = new GameObject("sea");
            WaterVolume water = sea.AddComponent<WaterVolume>();
            if (only == null)
            {
                ZoneSystem.instance.m_waterLevel = level;
                return;
            }
            BoxCollider box = sea.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = only.Value.center;
            box.size = only.Value.size;
            water.m_collider = box;
            GameObject surface = new GameObject("sea_surface");
            surface.transform.position = new Vector3(0f, level, 0f);
            water.m_waterSurface = surface.AddComponent<MeshRenderer>();
        }

        /// <summary>The local player's demigod status effect (his energy).</summary>
        public static NorseDemigods.SE_Demigod Demigod(Player player)
        {
            NorseDemigods.Helper.TryGetDemigodStatusEffect(player, out NorseDemigods.SE_Demigod se);
            return se;
        }
    }
}
