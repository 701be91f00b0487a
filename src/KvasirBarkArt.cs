using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Kvasir's bark: the rune-carved slice of honey wood, its icon and dropped model,
    /// the materials that sit around it, and the glowing rune dagger.
    /// </summary>
    internal static class KvasirBarkArt
    {
        private const int Size = 128;

        private static Texture2D slice;
        private static Material sliceMaterial;
        private static Material rimMaterial;
        private static Material glow;
        private static Mesh dagger;
        private static Material bark;

        private static readonly Color Wood = new Color(0.62f, 0.36f, 0.16f);
        private static readonly Color Honey = new Color(0.95f, 0.62f, 0.12f);
        private static readonly Color Rim = new Color(0.22f, 0.13f, 0.07f);
        private static readonly Color Burnt = new Color(0.06f, 0.04f, 0.03f);

        /// <summary>
        /// The light that is in the honey: the colour of the glow and of the dagger's light.
        /// </summary>
        public static readonly Color RuneLight = new Color(1f, 0.72f, 0.25f);

        /// <summary>
        /// One face: a round cut across a trunk, with growth rings, a honey glow and
        /// three courses of runes burned into it.
        /// </summary>
        public static Texture2D Slice()
        {
            if (slice != null)
            {
                return slice;
            }

            Color[] pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Pixel centres mapped to -0.5..0.5; x = 0 gives 0.5 / 128 - 0.5, about
                    // -0.496.
                    float dx = (x + 0.5f) / Size - 0.5f;
                    float dy = (y + 0.5f) / Size - 0.5f;
                    // Soft coast, not a snapped silhouette.
                    float radius = Mathf.Sqrt(dx * dx + dy * dy) * 2f
                                   + 0.02f * Mathf.Sin(Mathf.Atan2(dy, dx) * 5f);
                    // Growth rings.
                    float wave = 0.5f + 0.5f * Mathf.Sin(radius * 70f);
                    // Radius is twice the distance from the middle, so 0 at the heart and 1 at the
                    // disc edge, wobbling by 0.02 over five lobes; sin(radius * 70) repeats every
                    // 0.09 of radius, about eleven rings across.
                    Color c = Color.Lerp(Wood * 0.78f, Wood, wave);

                    // Darker at the very heart.
                    c = Color.Lerp(c, Wood * 0.55f, Mathf.Clamp01(1f - radius * 12f));

                    // The honey glow, stronger toward the middle.
                    float glow = 0.35f + 0.25f * Mathf.Clamp01(1f - radius);
                    // The glow runs from 0.35 at the edge to 0.6 at the centre; the darker heart
                    // above reaches only radius below 1/12, about five pixels out.
                    c = Color.Lerp(c, Honey, glow);

                    // A warm spot: the candle behind the etching.
                    float flame = Mathf.Clamp01(1f -
                        ((dx + 0.18f) * (dx + 0.18f) + (dy - 0.2f) * (dy - 0.2f)) * 18f);
                    // The warm spot is centred at dx -0.18, dy 0.2 and fades out once the squared
                    // distance passes 1/18, a radius of about 0.24 of the texture (30 pixels); it
                    // blends in at most 45%.
                    c = Color.Lerp(c, new Color(1f, 0.9f, 0.6f), flame * 0.45f);

                    // Everything past 0.94 is rim, including the corners where radius reaches
                    // about 1.41, so the square around the disc is dark rim rather than
                    // transparent.
                    if (radius > 0.94f)
                    {
                        c = Rim * (0.8f + 0.4f * Mathf.PerlinNoise(x * 0.4f, y * 0.4f));
                    }
                    // Color times a float scales alpha too, so Wood * 0.78 and the rim colour come
                    // out part-transparent; this puts every pixel back to opaque.
                    c.a = 1f;
                    // Row-major from the bottom row, the order SetPixels expects.
                    pixels[y * Size + x] = c;
                }
            }

            // Rune courses of four, three and four glyphs.
            int[] counts = { 4, 3, 4 };
            float[] rows = { 0.24f, 0.0f, -0.24f };
            // glyphIndex runs on across courses, so the eleven glyphs walk through RuneBolt.Glyphs in
            // order and wrap; the list must not be empty, or the modulo throws.
            int glyphIndex = 0;
            for (int row = 0; row < 3; row++)
            {
                for (int i = 0; i < counts[row]; i++)
                {
                    // Centres each course on the middle with 0.15 between glyphs: four give -0.225
                    // to 0.225, three give -0.15, 0 and 0.15.
                    float rx = (i - (counts[row] - 1) * 0.5f) * 0.15f;
                    Vector2[][] strokes = RuneBolt.Glyphs[glyphIndex++ % RuneBolt.Glyphs.Length];
                    foreach (Vector2[] polyline in strokes)
                    {
                        for (int i2 = 1; i2 < polyline.Length; i2++)
                        {
                            // Glyph points are scaled to 0.09 wide by 0.085 tall of the face,
                            // about 11.5 by 10.9 pixels per unit, and turned into pixels by the
                            // final * Size; texture rows start at the bottom, so row offset 0.24
                            // is the top course.
                            Vector2 a = new Vector2(0.5f + rx + polyline[i2 - 1].x * 0.09f,
                                                   0.5f + rows[row] + polyline[i2 - 1].y * 0.085f) * Size;
                            Vector2 b = new Vector2(0.5f + rx + polyline[i2].x * 0.09f,
                                                   0.5f + rows[row] + polyline[i2].y * 0.085f) * Size;
                            Line(pixels, a, b, 1.6f);
                        }
                    }
                }
            }

            // Built once and cached; later calls and the slice material share this texture.
            slice = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true);
            slice.SetPixels(pixels);
            slice.Apply();
            return slice;
        }

        private static void Line(Color[] pixels, Vector2 a, Vector2 b, float width)
        {
            // Box padded by the width plus one pixel and clamped to the texture, so strokes near
            // the edge are cut rather than out of range.
            int minX = Mathf.Max(0, (int)(Mathf.Min(a.x, b.x) - width - 1));
            int maxX = Mathf.Min(Size - 1, (int)(Mathf.Max(a.x, b.x) + width + 1));
            int minY = Mathf.Max(0, (int)(Mathf.Min(a.y, b.y) - width - 1));
            int maxY = Mathf.Min(Size - 1, (int)(Mathf.Max(a.y, b.y) + width + 1));
            Vector2 ab = b - a;
            // Keeps the division finite when a and b coincide; t is then 0 and the stroke becomes
            // a dot around a.
            float denom = Mathf.Max(0.0001f, ab.sqrMagnitude);
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / denom);
                    float dist = Vector2.Distance(p, a + ab * t);
                    if (dist < width)
                    {
                        // Full burn within width - 1 (0.6 pixels for 1.6), fading over the last
                        // pixel for a soft edge; crossing strokes darken further because each
                        // lerps from what is already there.
                        float cover = Mathf.Clamp01(width - dist);
                        pixels[y * Size + x] = Color.Lerp(pixels[y * Size + x], Burnt, cover);
                    }
                }
            }
        }

        /// <summary>
        /// The inventory icon, drawn from the face.
        /// </summary>
        public static Sprite Icon()
        {
            // The icon is not cached: each call builds a new texture and sprite.
            Texture2D face = Slice();
            Texture2D icon = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: false);
            icon.SetPixels(BarkHeartArt.IconPixels(Size, (u, v) => face.GetPixelBilinear(u, v)));
            icon.Apply();
            return Sprite.Create(icon, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
        }

        // Borrow an item's material so the lit models use the game's own shader and
        // light like everything around them; only the texture and colour are ours.
        internal static Material ItemBase()
        {
            if (itemBase != null)
            {
                return itemBase;
            }

            string[] sources = { "HelmetLeather", "ArmorLeatherChest", "CapeDeerHide", "Torch", "Hammer", "Hoe", "ShieldWood", "Troll", "Boar" };
            // The first MeshRenderer or SkinnedMeshRenderer whose shader is Custom/Creature wins,
            // in the order listed; prefabs that aren't registered are skipped.
            foreach (string check in sources)
            {
                GameObject src = Jotunn.Managers.PrefabManager.Instance.GetPrefab(check);
                if (src == null)
                {
                    continue;
                }
                foreach (Renderer r in src.GetComponentsInChildren<Renderer>(true))
                {
                    Material m = r is MeshRenderer || r is SkinnedMeshRenderer ? r.sharedMaterial : null;
                    if (m != null && m.shader != null && m.shader.name == "Custom/Creature")
                    {
                        itemBase = m;
                        // Say which one was used.
                        Plugin.Log("Lit models drawn after " + check + "'s material " + m.name
                            + " (" + m.shader.name + ").");
                        return itemBase;
                    }
                }
            }

            // Only success is cached, so every call without a match scans again; the flag keeps
            // the log to one line. The returned fallback may itself be null.
            if (!itemBaseSought)
            {
                // Say it once.
                itemBaseSought = true;
                Plugin.Log("Lit models: no plain item found, using "
                    + (BookModel.BaseMaterial != null ? BookModel.BaseMaterial.shader.name : "the line material") + ".");
            }
            return BookModel.BaseMaterial;
        }

        private static Material itemBase;
        private static bool itemBaseSought;

        internal static Material Clean(Shader shader)
        {
            Material m = new Material(shader);
            // Sets a float only where the shader has it, so the same cleanup fits any borrowed
            // shader.
            void F(string name, float value) { if (m.HasProperty(name)) { m.SetFloat(name, value); } }
            m.DisableKeyword("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A");
            F("_UseGlossmap", 1f);
            if (m.HasProperty("_MetallicGlossMap"))
            {
                m.SetTexture("_MetallicGlossMap", Texture2D.whiteTexture);
            }
            F("_Metallic", 0f);
            F("_Glossiness", 0.75f);
            // A _Cull of 0 is CullMode.Off, so both sides draw; it is paired with _TwoSidedNormals
            // below.
            F("_Cull", 0f);
            F("_Cutoff", 0f);
            F("_UseStyles", 0f);
            F("_NoiseGlowEnabled", 0f);
            F("_TwoSidedNormals", 1f);
            return m;
        }

        internal static Material Lit(Color color, Texture2D texture = null)
        {
            Material src = ItemBase();
            // Only the shader is taken from the borrowed material, so the game's material is never
            // changed; with none found, a copy of the line material is used.
            Material m = src != null ? Clean(src.shader) : new Material(Combat.LineMaterial);
            // The colour is used only when no texture is given; _Color is forced to white so the
            // texture is not tinted.
            m.mainTexture = texture != null ? texture : TextureTools.Solid(color);
            if (m.HasProperty("_Color")) { m.color = Color.white; }
            foreach (string name in new[] { "_BumpMap", "_EmissionMap" })
            {
                if (m.HasProperty(name)) { m.SetTexture(name, null); }
            }
            // On the borrowed path Clean already set a white gloss map; only the fallback copy can
            // carry one over.
            if (src == null && m.HasProperty("_MetallicGlossMap"))
            {
                m.SetTexture("_MetallicGlossMap", null);
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", 0.75f);
            }
            return m;
        }

        /// <summary>
        /// One slice: a thin disc of dark rim wood with the carved face laid on top.
        /// </summary>
        public static GameObject BuildDrop(Transform parent)
        {
            // Both materials are made together and shared by every drop.
            if (sliceMaterial == null)
            {
                sliceMaterial = Lit(Color.white, Slice());
                rimMaterial = Lit(Rim, null);
            }

            GameObject root = new GameObject("honey_bark");
            root.transform.SetParent(parent, false);

            // The cut end: dark wood, wider than the face — a coin with bark on it.
            GameObject rim = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // DestroyImmediate so the primitive's collider is gone at once rather than at the end
            // of the frame.
            Object.DestroyImmediate(rim.GetComponent<Collider>());
            rim.transform.SetParent(root.transform, false);
            // Unity's cylinder is 1 wide and 2 tall, so this is a disc 0.24 by 0.22 across and
            // 0.024 thick.
            rim.transform.localScale = new Vector3(0.24f, 0.012f, 0.22f);
            rim.GetComponent<MeshRenderer>().sharedMaterial = rimMaterial;

            // The face itself, sitting just above the rim.
            GameObject face = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.DestroyImmediate(face.GetComponent<Collider>());
            face.transform.SetParent(root.transform, false);
            // The face is 0.02 thick and centred 0.004 up, so its top at 0.014 stands 0.002 proud
            // of the rim's top at 0.012; it is 0.007 narrower than the rim on each side.
            face.transform.localPosition = Vector3.up * 0.004f;
            face.transform.localScale = new Vector3(0.226f, 0.01f, 0.206f);
            face.GetComponent<MeshRenderer>().sharedMaterial = sliceMaterial;

            return root;
        }

        /// <summary>Unlit and bright, in the rune light.</summary>
        public static Material Glow()
        {
            if (glow == null)
            {
                glow = new Material(Combat.LineMaterial) { color = new Color(RuneLight.r, RuneLight.g, RuneLight.b, 1f) };
            }
            return glow;
        }

        private static Material petal;
        private static Material stone;
        private static Material moss;

        /// <summary>Pale lilac petals.</summary>
        public static Material Petal()
        {
            if (petal == null)
            {
                petal = Lit(new Color(0.86f, 0.76f, 0.96f), null);
            }
            return petal;
        }

        /// <summary>A mottled grey stone.</summary>
        public static Material Stone()
        {
            if (stone != null)
            {
                return stone;
            }
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: true);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Two octaves weighted 0.6 and 0.4, offset so they don't line up; v stays
                    // about 0.26 to 0.5, with less blue for a warm grey.
                    float g = Mathf.PerlinNoise(x * 0.12f + 3f, y * 0.12f) * 0.6f
                              + Mathf.PerlinNoise(x * 0.5f, y * 0.5f + 9f) * 0.4f;
                    float v = Mathf.Lerp(0.26f, 0.5f, g);
                    tex.SetPixel(x, y, new Color(v, v * 0.98f, v * 0.93f));
                }
            }
            tex.Apply();
            stone = Lit(Color.white, tex);
            // A stone's skin is never shiny.
            if (stone.HasProperty("_Glossiness")) { stone.SetFloat("_Glossiness", 0.08f); }
            return stone;
        }

        /// <summary>Mottled green moss.</summary>
        public static Material Moss()
        {
            if (moss != null)
            {
                return moss;
            }
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: true);
            Color dark = new Color(0.12f, 0.22f, 0.07f), light = new Color(0.3f, 0.45f, 0.14f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float g = Mathf.PerlinNoise(x * 0.18f, y * 0.18f) * 0.7f
                              + Mathf.PerlinNoise(x * 0.6f + 7f, y * 0.6f) * 0.3f;
                    tex.SetPixel(x, y, Color.Lerp(dark, light, g));
                }
            }
            tex.Apply();
            moss = Lit(Color.white, tex);
            // Matt, not shiny.
            if (moss.HasProperty("_Glossiness"))
            {
                moss.SetFloat("_Glossiness", 0.05f);
            }
            return moss;
        }

        /// <summary>
        /// Bark taken from whichever tree is loaded, so it speaks the world's own wood;
        /// a plain brown when none is.
        /// </summary>
        public static Material Bark()
        {
            if (bark != null)
            {
                return bark;
            }
            // Pull the real bark texture off the first tree that can be found.
            foreach (string check in new string[] { "SwampTree1", "Oak1", "Beech1" })
            {
                // Before the scene exists no tree can be found; the brown fallback is cached too,
                // so later calls keep it.
                GameObject tree = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(check) : null;
                MeshRenderer mr = tree != null ? tree.GetComponentInChildren<MeshRenderer>(true) : null;
                if (mr != null && mr.sharedMaterial != null
                    && mr.sharedMaterial.mainTexture is Texture2D tex)
                {
                    // The tree's texture is shared, not copied.
                    bark = Lit(Color.white, tex);
                    if (bark.HasProperty("_Glossiness")) { bark.SetFloat("_Glossiness", 0.1f); }
                    return bark;
                }
            }
            bark = Lit(new Color(0.25f, 0.17f, 0.1f), null);
            return bark;
        }

        /// <summary>
        /// The blade: a grip, cross-guard and pommel, and a four-sided blade that
        /// narrows toward its tip and bends forward as it rises.
        /// </summary>
        public static Mesh Dagger()
        {
            if (dagger != null)
            {
                return dagger;
            }

            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            // Grip and hilt first.
            Box(v, t, new Vector3(0f, -0.05f, 0f), new Vector3(0.024f, 0.11f, 0.026f));
            Box(v, t, new Vector3(0f, 0.012f, 0f), new Vector3(0.022f, 0.016f, 0.09f));  // cross-guard
            Box(v, t, new Vector3(0f, -0.11f, 0f), new Vector3(0.03f, 0.02f, 0.032f));   // pommel

            // Fifteen rings of four points, from y 0.02 to 0.32; the edge half-width falls from
            // 0.044 to 0.002 and the tip leans 0.07 forward.
            int rings = 14;
            int start = v.Count;
            for (int i = 0; i <= rings; i++)
            {
                float f = i / (float)rings;
                // Rising and narrowing toward the tip.
                float y = 0.02f + f * 0.30f;
                float bulge = 0.07f * f * f;                       // bends forward, up high
                float halfEdge = 0.042f * Mathf.Pow(1f - f, 0.6f) + 0.002f;
                float halfFace = 0.007f * (1f - f) + 0.001f;       // a diamond, wide across the edge
                Vector3 c = new Vector3(0f, y, bulge);
                // The edge sits 0.35 behind and 0.65 in front of the centre line, so the diamond
                // is lopsided toward +z, the way it bends.
                v.Add(c + new Vector3(0f, 0f, -halfEdge * 0.35f));
                v.Add(c + new Vector3(halfFace, 0f, halfEdge * 0.15f));
                v.Add(c + new Vector3(0f, 0f, halfEdge * 0.65f));
                v.Add(c + new Vector3(-halfFace, 0f, halfEdge * 0.15f));
            }
            for (int i = 0; i < rings; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // (j + 1) % 4 closes each ring; each quad between ring i and i + 1 is two
                    // triangles, 112 in all.
                    int a0 = start + i * 4 + j, a1 = start + i * 4 + (j + 1) % 4;
                    int b0 = a0 + 4, b1 = a1 + 4;
                    t.Add(a0); t.Add(b0); t.Add(a1);
                    t.Add(a1); t.Add(b0); t.Add(b1);
                }
            }

            dagger = new Mesh { name = "rune_dagger" };
            dagger.SetVertices(v);
            dagger.SetTriangles(t, 0);
            // Vertices are shared between faces, so normals are averaged across the blade's edges
            // and the boxes' corners.
            dagger.RecalculateNormals();
            dagger.RecalculateBounds();
            return dagger;
        }

        private static void Box(List<Vector3> vertices, List<int> triangles, Vector3 center, Vector3 size)
        {
            int b = vertices.Count;
            Vector3 h = size * 0.5f;
            // Bits 0, 1 and 2 of i pick +x, +y and +z; i = 5 gives (+x, -y, +z).
            for (int i = 0; i < 8; i++)
            {
                vertices.Add(center + new Vector3((i & 1) == 0 ? -h.x : h.x,
                                                 (i & 2) == 0 ? -h.y : h.y,
                                                 (i & 4) == 0 ? -h.z : h.z));
            }
            // Two triangles per face over the eight corners, offset by b so each box indexes its
            // own.
            foreach (int[] q in new int[][] { new[] { 0,2,1,1,2,3 }, new[] { 4,5,6,5,7,6 },
                new[] { 0,1,4,1,5,4 }, new[] { 2,6,3,3,6,7 }, new[] { 0,4,2,2,4,6 }, new[] { 1,3,5,3,7,5 } })
            {
                foreach (int idx in q) { triangles.Add(b + idx); }
            }
        }

        public static GameObject BuildDagger(Transform parent)
        {
            GameObject root = new GameObject("rune_dagger");
            root.transform.SetParent(parent, false);

            MeshFilter mf = root.AddComponent<MeshFilter>();
            mf.sharedMesh = Dagger();
            MeshRenderer mr = root.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Glow();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // A small light partway up the blade.
            GameObject lightObj = new GameObject("dagger_light");
            lightObj.transform.SetParent(root.transform, false);
            // The light sits at y 0.15, about midway up the blade; each call adds its own light
            // while the mesh and material are shared.
            lightObj.transform.localPosition = Vector3.up * 0.15f;
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = RuneLight;
            light.range = 3f;
            light.intensity = 1.8f;
            light.shadows = LightShadows.None;

            return root;
        }
    }
}
