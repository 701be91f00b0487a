/*
 * Assembles a floating earth ball: a large lumpy core, twelve smaller clods spread over a sphere
 * around it, five rune faces just above the shell, and a point light. Lump builds noise-displaced
 * sphere meshes and caches them in a static dictionary keyed on its arguments. Earth paints a
 * procedural soil texture once and keeps the resulting material in a static field. BuildBall calls
 * Earth first and gives that one material to the core and to every clod, so all balls share the
 * same meshes and material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// A ball of soil and pebbles with a ring of clods around it and glowing runes on its shell.
    /// </summary>
    static class EarthBallArt
    {
        public const float Scale = 1.28f;

        /// <summary>
        /// Holds the cached soil material; it stays null until Earth first runs.
        /// </summary>
        static Material earth;

        public static GameObject BuildBall()
        {
            GameObject visual = new GameObject("kvasir_earth_ball_visual");
            // This local hides the static field but holds the same cached material.
            Material earth = Earth();

            GameObject core = new GameObject("core");
            core.transform.SetParent(visual.transform, false);
            // Seed 1000 is not below 1000, so Lump leaves the core unflattened. Its 24 by 32 grid
            // is also finer than the clods' grid.
            core.AddComponent<MeshFilter>().sharedMesh = Lump(1000, 1.552f, 0.12f, 24, 32);
            core.AddComponent<MeshRenderer>().sharedMaterial = earth;

            // Clods spread evenly over the sphere with a golden-angle winding.
            int ring = 12;
            for (int i = 0; i < ring; i++)
            {
                // The half-step offset keeps z inside ±1. For i = 0, t ≈ 0.042 and z ≈ -0.917, so
                // xy never reaches zero.
                float t = (i + 0.5f) / ring;
                float z = -1f + 2f * t;
                float xy = Mathf.Sqrt(1f - z * z);
                // 2.39996 radians is about 137.5°. Each clod turns that far around the axis from
                // the previous one.
                float az = i * 2.39996f + 0.7f;
                Vector3 direction = new Vector3(Mathf.Cos(az) * xy, z, Mathf.Sin(az) * xy);

                GameObject clod = new GameObject("clod");
                clod.transform.SetParent(visual.transform, false);
                // 1.6 × 0.88 = 1.408, which sits inside the core's noisy radius of 1.552 ± 12%, so
                // the clods half-sink into it.
                clod.transform.localPosition = direction * 1.6f * 0.88f;
                // Local +z points away from the centre, so Lump's flattening of the z > 0 side
                // lands on each clod's outward face.
                clod.transform.localRotation = Quaternion.LookRotation(direction);
                // Seeds 0 to 11 are all below 1000, so every clod is flattened and each gets its
                // own shape and cache entry.
                clod.AddComponent<MeshFilter>().sharedMesh = Lump(i, 0.576f, 0.35f, 8, 12);
                clod.AddComponent<MeshRenderer>().sharedMaterial = earth;
            }

            // Five runes on the shell, taken from the rune bolt's glyphs.
            for (int i = 0; i < 5; i++)
            {
                Vector3 direction = Quaternion.Euler(i * 71f, i * 137f, 0f) * Vector3.forward;
                GameObject face = new GameObject("shell_rune");
                face.transform.SetParent(visual.transform, false);
                face.transform.localPosition = direction * 1.63f;
                face.transform.localRotation = Quaternion.LookRotation(-direction);
                // Indices 0, 3, 6, 9 and 12 are taken modulo the glyph count, so they wrap around
                // when there are fewer glyphs.
                foreach (var line in KvasirCasts.Glyph(face.transform, RuneBolt.Glyphs[(i * 3) % RuneBolt.Glyphs.Length], 0.2816f, 0.0512f))
                {
                    line.startColor = line.endColor = new Color(KvasirBarkArt.RuneLight.r, KvasirBarkArt.RuneLight.g, KvasirBarkArt.RuneLight.b, 0.85f);
                }
            }

            Light glow = visual.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = KvasirBarkArt.RuneLight;
            glow.range = 4.5f;
            glow.intensity = 0.8f;
            glow.shadows = LightShadows.None;

            return visual;
        }

        /// <summary>
        /// A sphere made lumpy with Perlin noise. <paramref name="seed"/> varies its shape;
        /// built meshes are cached.
        /// </summary>
        public static Mesh Lump(int seed, float radius, float rough, int rows = 8, int cols = 12)
        {
            // Worked example for seed 5, radius 0.576, rough 0.35, rows 8: 39595 + 17856 + 35 +
            // 800024 = 857510.
            int key = seed * 7919 + Mathf.RoundToInt(radius * 1000f) * 31 + Mathf.RoundToInt(rough * 100f) + rows * 100003;
            // The null test catches a cached mesh that has since been destroyed; Unity then
            // compares it equal to null, and the mesh is rebuilt.
            if (lumps.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }

            // Each seed shifts where the Perlin field is sampled, which gives each seed a
            // different shape.
            float offsetX = seed * 3.17f;
            float offsetY = seed * 5.71f;
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            // The grid has (rows+1) × (cols+1) vertices. The last column repeats the first so the
            // UV u coordinate can run the full way around.
            for (int row = 0; row <= rows; row++)
            {
                float latitude = (float)row / rows;
                float up = latitude * Mathf.PI;
                for (int col = 0; col <= cols; col++)
                {
                    float around = (float)col / cols;
                    float around2 = around * Mathf.PI * 2f;
                    Vector3 direction = new Vector3(Mathf.Sin(up) * Mathf.Cos(around2), Mathf.Cos(up), Mathf.Sin(up) * Mathf.Sin(around2));
                    float noise = Mathf.PerlinNoise(direction.x * 1.6f + offsetX, direction.y * 1.6f + offsetY) * 0.6f + Mathf.PerlinNoise(direction.z * 2.7f + offsetY, direction.x * 2.7f + offsetX) * 0.4f;

                    // Clods are flattened on their outward side.
                    float flatten = seed < 1000 ? (direction.z > 0f ? 0.75f : 1f) : 1f;
                    // The radius is multiplied by 1 + (noise − 0.5)·2·rough. For example, noise
                    // 0.9 with rough 0.35 gives 1.28, then 0.96 once flattened by 0.75.
                    vertices.Add(direction * radius * (1f + ((noise - 0.5f) * 2f * rough)) * flatten);
                    // u runs from 0 to 2, so the texture repeats twice around the lump.
                    uv.Add(new Vector2(around * 2f, latitude));
                }
            }

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // a is this row's vertex and b is the vertex below it; each quad is split into
                    // two triangles.
                    int a = row * (cols + 1) + col, b = a + cols + 1;
                    triangles.Add(a);
                    triangles.Add(a + 1);
                    triangles.Add(b);
                    triangles.Add(a + 1);
                    triangles.Add(b + 1);
                    triangles.Add(b);
                }
            }

            Mesh lump = new Mesh { name = "earth_lump" };
            lump.SetVertices(vertices);
            lump.SetUVs(0, uv);
            lump.SetTriangles(triangles, 0);
            lump.RecalculateNormals();
            lump.RecalculateBounds();
            lumps[key] = lump;
            return lump;
        }

        /// <summary>
        /// A soil material, from dark brown to light loam, with pebbles and thin cracks. Built once and cached.
        /// </summary>
        public static Material Earth()
        {
            if (earth != null)
            {
                return earth;
            }

            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            Color dark = new Color(0.17f, 0.11f, 0.07f);
            Color light = new Color(0.36f, 0.25f, 0.15f);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Three noise frequencies give clumps, crumbs and grain.
                    float variation = Mathf.PerlinNoise(x * 0.06f, y * 0.06f) * 0.55f + Mathf.PerlinNoise(x * 0.25f + 11f, y * 0.25f) * 0.3f + Mathf.PerlinNoise(x * 0.8f, y * 0.8f + 5f) * 0.15f;
                    Color colour = Color.Lerp(dark, light, variation);

                    // Pebbles are patches of grey stone showing through.
                    float stone = Mathf.PerlinNoise((x * 0.14f) + 40f, (y * 0.14f) + 17f);
                    if (stone > 0.68f)
                    {
                        float grey = Mathf.Lerp(0.32f, 0.50f, Mathf.PerlinNoise(x * 0.5f, y * 0.5f));
                        // The stone blend ramps from 0 at 0.68 to full at 0.73; a stone value of
                        // 0.705 gives a half blend.
                        colour = Color.Lerp(colour, new Color(grey, grey * 0.97f, grey * 0.92f), Mathf.Clamp01((stone - 0.68f) / 0.05f));
                    }

                    // Thin dark cracks.
                    if (Mathf.Abs(Mathf.PerlinNoise((x * 0.04f) + 70f, y * 0.11f) - 0.5f) < 0.015f)
                    {
                        colour = Color.Lerp(colour, new Color(0.24f, 0.15f, 0.08f), 0.7f);
                    }

                    tex.SetPixel(x, y, colour);
                }
            }
            tex.wrapMode = TextureWrapMode.Repeat;
            // Apply has to follow the SetPixel loop; it uploads the pixels and rebuilds the
            // mipmaps requested in the constructor.
            tex.Apply();

            earth = KvasirBarkArt.Lit(Color.white, tex);
            // The guard skips setting glossiness when the material's shader has no _Glossiness
            // property.
            if (earth.HasProperty("_Glossiness"))
            {
                earth.SetFloat("_Glossiness", 0.04f);
            }

            return earth;
        }

        /// <summary>
        /// Entries are never removed, so every distinct key keeps its mesh for as long as the class
        /// stays loaded.
        /// </summary>
        static readonly Dictionary<int, Mesh> lumps = new Dictionary<int, Mesh>();
    }
}
