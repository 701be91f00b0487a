using System;
using UnityEngine;

namespace LoreAccurateDemigods.Tests
{
    // The sea and the waits the Njord tests share.
    internal static class NjordSea
    {
        /// <summary>
        /// Raises the sea to a level everywhere: ZoneSystem's water level and one water volume whose
        /// surface is a flat grid mesh (200 m square, a vertex every 5 m), as the game's sea tiles are.
        /// </summary>
        public static MeshFilter Flood(float level)
        {
            ZoneSystem.instance.m_waterLevel = level;
            GameObject surface = new GameObject("water_surface");
            surface.transform.position = new Vector3(0f, level, 0f);
            Mesh mesh = new Mesh();
            Vector3[] grid = new Vector3[41 * 41];
            for (int i = 0; i < grid.Length; i++)
            {
                grid[i] = new Vector3(i % 41 * 5f - 100f, 0f, i / 41 * 5f - 100f);
            }
            mesh.vertices = grid;
            mesh.RecalculateBounds();
            MeshFilter filter = surface.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            surface.AddComponent<WaterVolume>().m_waterSurface = surface.AddComponent<MeshRenderer>();
            return filter;
        }

        /// <summary>The height of the surface's vertex nearest above a point.</summary>
        public static float SurfaceAt(MeshFilter filter, float x, float z)
        {
            float best = float.MaxValue, y = float.NaN;
            foreach (Vector3 v in filter.sharedMesh.vertices)
            {
                Vector3 world = filter.transform.TransformPoint(v);
                float d = (world.x - x) * (world.x - x) + (world.z - z) * (world.z - z);
                if (d < best)
                {
                    best = d;
                    y = world.y;
                }
            }
            return y;
        }

        /// <summary>Runs frames until a cooldown left over from an earlier world is over.</summary>
        public static void WaitOut(Func<float> left)
        {
            if (left() > 0f)
            {
                Play.Seconds(left() + 0.1f);
            }
        }

        /// <summary>Turns a character to face a direction on the ground.</summary>
        public static void Face(Character character, Vector3 dir)
        {
            character.SetLookDir(dir);
            character.transform.rotation = Quaternion.LookRotation(dir);
        }

        /// <summary>
        /// Runs frames until the tentacles carry nothing over from an earlier world: no cooldown, no
        /// broken guard and no remembered hits on it.
        /// </summary>
        public static void FreshTentacles()
        {
            WaitOut(() => Mathf.Max(NjordTentacles.CooldownLeft, NjordTentacleShield.BrokenLeft));
            if (NjordTentacleShield.HitsTaken > 0)
            {
                Play.Seconds(NjordTentacleShield.HitMemory + 0.1f);
            }
        }

        /// <summary>What a tentacle blow of a base damage deals at his present demigod level.</summary>
        public static float Blow(Player player, float damage)
        {
            return (damage + Plugin.TentacleDamagePerLevel.Value * Plugin.DemigodLevel(player)) * Plugin.Balance;
        }

        /// <summary>A character's own attack (its default weapon), played out.</summary>
        public static void Strike(Character attacker)
        {
            ((Humanoid)attacker).StartAttack(null, false);
            Play.Seconds(0.8f);
        }
    }
}
