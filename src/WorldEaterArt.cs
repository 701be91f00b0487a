/*
 * Builds the meshes and materials for an eye-patch item and a serpent creature, painting textures
 * from generated pixel data and borrowing a creature material from a game prefab as the base for
 * lit materials. Meshes and materials are created on first request and then held in static fields.
 * All meshes pass through one builder that turns vertex, UV and per-submesh triangle lists into a
 * Unity mesh. BodyMaterials relies on SerpentMaterials having filled the skin and teeth fields
 * first. BuildDrop puts the patch mesh and materials into a new object under a given parent.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static class WorldEaterArt
    {
        /// <summary>
        /// Static caches, null until first requested; nothing here clears them.
        /// </summary>
        private static Mesh patchMesh;   private static Mesh headMesh;   private static Mesh jawMesh;
        private static Material leather; private static Material strap;  private static Material skin;
        private static Material teeth;   private static Material glow;   private static Material mouth;
        private static Material fin;
        private static Texture2D patchGlowMap;

        // Borrow the first available creature material from the serpent, neck or troll prefab.
        private static Material CreatureBase()
        {
            foreach (string prefab in new[] { "Serpent", "Neck", "Troll" })
            {
                // The null-conditional chain turns a missing scene, prefab or renderer into null
                // so the loop tries the next name; inactive children are searched too.
                var renderer = ZNetScene.instance?.GetPrefab(prefab)?.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (renderer != null && renderer.sharedMaterial != null) return renderer.sharedMaterial;
            }
            return null;
        }

        private static Texture2D Texture(Color32[] pixels, int size, bool repeat)
        {
            // Mipmaps are enabled, and the pixel array must hold exactly size × size entries.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true);
            t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.SetPixels32(pixels);
            // This uploads the pixels with regenerated mipmaps and drops the CPU-side copy, so the
            // texture can't be read or repainted afterwards.
            t.Apply(true, true);
            return t;
        }

        private static Material Lit(Texture2D colour, Texture2D glowMap, Color emission)
        {
            var m = MjolnirModel.Lit(CreatureBase(), colour);
            // Emission is turned on only when a glow map is supplied and the shader has an
            // emission map; otherwise the emission colour is set to black and the keyword is
            // disabled so the surface doesn't glow.
            if (glowMap != null && m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", glowMap);
                m.SetColor("_EmissionColor", emission);
                m.EnableKeyword("_EMISSION");
            }
            else if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
            }
            if (m.HasProperty("_MetallicGlossMap"))
            {
                // A black metallic map makes the surface non-metallic, with moderate smoothness.
                m.SetTexture("_MetallicGlossMap", Texture2D.blackTexture);
                m.SetFloat("_Glossiness", 0.35f);
            }
            return m;
        }

        // Shared builder: position + UV, submesh per material.
        private static Mesh Build(System.Collections.Generic.List<Vector3> vertices,
            System.Collections.Generic.List<Vector2> uv, System.Collections.Generic.List<int>[] parts, string name)
        {
            // 32-bit indices allow meshes with more than 65,535 vertices.
            var m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.SetVertices(vertices);
            m.SetUVs(0, uv);
            m.subMeshCount = parts.Length;
            // Each triangle list becomes the submesh at the same index, so its order must match
            // the material array order.
            for (int i = 0; i < parts.Length; i++) m.SetTriangles(parts[i], i);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        // --- Eye patch -----------------------------------------------------------------------

        public static Mesh PatchMesh
        {
            get
            {
                // Unity's null check is also true for a destroyed mesh, so in that case the mesh
                // is rebuilt.
                if (patchMesh == null)
                {
                    var m = EyePatchMesh.Build();
                    patchMesh = Build(m.Vertices, m.Uv, m.Triangles, "world_eater_patch");
                }
                return patchMesh;
            }
        }

        // Submesh 0 leather, submesh 1 strap. New array every call, with its own copy of the leather.
        public static Material[] PatchMaterials()
        {
            // Leather acts as the flag for both materials, because strap is created in the same
            // block.
            if (leather == null)
            {
                var patchSkin = EyePatchSkin.Paint();
                patchGlowMap = Texture(patchSkin.Glow, 256, false);
                leather = Lit(Texture(patchSkin.Colour, 256, false), patchGlowMap, new Color(0.50f, 0.38f, 0.10f));
                strap = MjolnirModel.Lit(CreatureBase(), TextureTools.Solid(new Color(0.16f, 0.09f, 0.05f)));
            }
            // Only the leather is copied, so changes to one drop's leather don't reach the others,
            // while every caller shares the same strap.
            return new[] { new Material(leather), strap };
        }

        // --- Serpent -------------------------------------------------------------------------

        public static Mesh HeadMesh { get { return headMesh != null ? headMesh : headMesh = FromSerpent(SerpentMesh.Head(), "world_eater_head"); } }
        public static Mesh JawMesh { get { return jawMesh != null ? jawMesh : jawMesh = FromSerpent(SerpentMesh.Jaw(), "world_eater_jaw"); } }

        private static Mesh FromSerpent(SerpentMesh m, string name)
        {
            return Build(m.Vertices, m.Uv, m.Triangles, name);
        }

        // Per submesh: 0 skin, 1 teeth, 2 glow, 3 mouth.
        public static Material[] SerpentMaterials()
        {
            // Skin acts as the flag for all four materials.
            if (skin == null)
            {
                skin = Lit(Texture(SerpentSkin.Paint().Colour, 512, true), null, Color.black);
                // This replaces the 0.35 smoothness set in Lit with a glossier value.
                if (skin.HasProperty("_Glossiness")) skin.SetFloat("_Glossiness", 0.62f);
                teeth = MjolnirModel.Lit(CreatureBase(), TextureTools.Solid(new Color(0.80f, 0.74f, 0.60f)));
                mouth = MjolnirModel.Lit(CreatureBase(), TextureTools.Solid(new Color(0.42f, 0.08f, 0.06f)));
                glow = new Material(Combat.LineMaterial) { color = new Color(1.0f, 0.18f, 0.06f, 1f) };
            }
            // Unlike PatchMaterials, every call returns the same shared instances.
            return new[] { skin, teeth, glow, mouth };
        }

        public static Material[] BodyMaterials()
        {
            // Called only to make sure skin and teeth exist.
            SerpentMaterials();
            if (fin == null)
            {
                // Fin gradient: dark plum at the root to magenta at the tip.
                var pixels = new Color32[64 * 4];
                for (int t = 0; t < 64; t++)
                for (int s = 0; s < 4; s++)
                {
                    // v runs from 0 at row 0 to 1 at row 63, and SmoothStep eases the blend near
                    // both ends.
                    float v = t / 63f;
                    Color c = Color.Lerp(new Color(0.16f, 0.05f, 0.12f), new Color(0.85f, 0.16f, 0.45f), Mathf.SmoothStep(0f, 1f, v));
                    // Rows are 4 pixels wide, so row t, column s is at t*4+s; for example, row 10,
                    // column 2 is index 42.
                    pixels[t * 4 + s] = c;
                }
                var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels32(pixels);
                tex.Apply();
                fin = Lit(tex, null, Color.black);
            }
            // The body uses three submeshes: skin, fin and teeth.
            return new[] { skin, fin, teeth };
        }

        public static GameObject BuildDrop(Transform parent)
        {
            var root = new GameObject("world_eater_patch");
            root.transform.SetParent(parent, false);
            var model = new GameObject("patch");
            model.transform.SetParent(root.transform, false);
            // Offset so the scaled eye point sits at the parent's origin
            model.transform.localScale = Vector3.one * 2.5f;
            // For example, with Eye at (0, 0.1, 0), the scaled eye is (0, 0.25, 0) and the
            // position becomes (0, -0.2, 0), so the eye ends 0.05 above the root.
            model.transform.localPosition = -Vector3.Scale(EyePatchMesh.Eye, model.transform.localScale) + Vector3.up * 0.05f;
            model.AddComponent<MeshFilter>().sharedMesh = PatchMesh;
            // Each drop gets its own leather copy through PatchMaterials.
            model.AddComponent<MeshRenderer>().sharedMaterials = PatchMaterials();
            return root;
        }
    }
}
