using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Mjolnir built out of primitive pieces: a wooden haft with leather wraps and bronze
    // fittings, an iron head, and a pale-blue glowing core set into each face of the head.
    internal class MjolnirModel : MonoBehaviour
    {
        public float Length; // Along the local Y axis.

        // Six glow layers over the head's cracks light up one after another in a repeating
        // pulse: the core charges, the bands fill from the center outward, hold, then fade.
        private const int Bands = 6;
        private const float PulsePeriod = 3.2f;
        /// <summary>
        /// These are fractions of the 3.2 s period. Charging runs 0 to 0.8 s, filling to 2.08 s,
        /// holding to 2.496 s, and the fade lasts until 3.2 s.
        /// </summary>
        private const float ChargeEnd = 25f / 100f;
        private const float FillEnd = 65f / 100f;
        private const float HoldEnd = 78f / 100f;
        /// <summary>
        /// These are static, so every primitive model shares them. One color change in UpdateShared
        /// reaches all models at once, which is why it runs only once per frame.
        /// </summary>
        private static readonly Material[] bands = new Material[Bands];
        private static Material iron, wood, leather, bronze, core, coreHalo;
        /// <summary>
        /// -1 can never match Time.frameCount, so the first update always runs.
        /// </summary>
        private static int sharedFrame = -1;
        // Shared pulse state, computed once per frame: phase is the progress through the
        // pulse, coreGlow the core's brightness and filled the mean brightness of the bands.
        private static float phase;
        private static float coreGlow;
        private static float filled;

        // Whole models are built from MjolnirArt's meshes and textures instead of primitives.
        public bool Whole;
        public float HeadY; // The head's center in model space.
        private static Material[] wholeMaterials;
        public static Material ItemBase; // The base material the whole model's materials were made from.

        [SerializeField] private Transform[] cores;
        [SerializeField] private Light glowLight;
        [SerializeField] private float coreSize;

        // The head's center in the weapon's local space, or null when the weapon has no model.
        public static Vector3? HeadIn(Transform weapon)
        {
            MjolnirModel model = weapon != null ? weapon.GetComponentInChildren<MjolnirModel>() : null;
            return model != null
                ? weapon.InverseTransformPoint(model.transform.TransformPoint(new Vector3(0f, model.HeadY, 0f)))
                : (Vector3?)null;
        }

        public static void Build(Transform meshTransform, Bounds meshBounds, Material baseMaterial)
        {

            CreateMaterials(baseMaterial);

            Vector3 dimensions = meshBounds.size;
            int longest = Longest(dimensions);
            int second = Second(dimensions, longest);
            // The three axis indices sum to 3, and Second never returns longest, so this is always
            // the remaining axis.
            int depth = 3 - longest - second;

            // Which end of the mesh is the head.
            float direction = meshBounds.center[longest] >= 0f ? 1f : -1f;
            Vector3 axis = Axis(longest) * direction;
            Vector3 grip = Axis(depth);
            // Head is the end farther along direction, and handle the nearer. Example: bounds -0.2
            // to 1.0 with center 0.4 give direction 1, head 1.0 and handle -0.2.
            float head = Mathf.Max(meshBounds.max[longest] * direction, meshBounds.min[longest] * direction);
            float handle = Mathf.Min(meshBounds.max[longest] * direction, meshBounds.min[longest] * direction);
            float span = dimensions[longest];

            GameObject holder = new GameObject("mjolnir_model");
            holder.transform.SetParent(meshTransform, false);
            // Local Y runs along the long axis toward the head, and local Z along the shallowest
            // axis. This makes model-space Y equal to a bounds coordinate times direction, so head
            // and handle apply unchanged.
            holder.transform.localRotation = Quaternion.LookRotation(grip, axis);

            MjolnirModel model = holder.AddComponent<MjolnirModel>();

            float headTop = head * 0.85f;
            float butt = handle * 0.7f;
            float coreY = headTop - 0.24f * span * 0.6f * 0.5f;
            // The butt is pulled 45% of the way toward the core, then capped so it always sits
            // below the origin. Example, span 1, head 1, handle -0.2: headTop 0.85, coreY 0.778,
            // butt -0.14 + 0.918 × 0.45 = 0.273, capped to -0.035.
            butt = Mathf.Min(butt + (coreY - butt) * 0.45f, -0.035f * span);

            // A haft from the pommel up to the head's mouth, so the head rests on top.
            const float handleScale = 0.6f;
            float headHeight = 0.24f * span * handleScale;
            float headLength = 0.58f * span * handleScale;
            float thickness = 0.3f * span * handleScale;
            // The slab is centered on mouth and is headHeight tall, so its top lands exactly on
            // headTop. The haft ends at mouth, the slab's center, so it runs up into the head.
            float mouth = headTop - headHeight * 0.5f;
            float girth = 0.034f * span;

            model.Length = headTop;
            // This works out to headTop - 0.072 × span, which equals mouth. HeadIn and the light's
            // position both rely on it being the slab's center.
            model.HeadY = headTop - 0.24f * span * (0.5f + 0.1f) * 0.5f;
            Transform pieces = holder.transform;

            // The haft: a wooden cylinder with six crossed leather wraps.
            float grip_length = mouth - butt;
            // Unity's cylinder primitive is 2 units tall and 1 wide. Half the grip length as Y
            // scale covers the full grip, and girth × 2 gives a radius of girth.
            Cylinder(pieces, wood, new Vector3(0f, butt + grip_length * 0.5f, 0f), new Vector3(girth * 2f, grip_length * 0.5f, girth * 2f), Quaternion.identity);
            for (int wrap = 0; wrap < 6; wrap++)
            {
                // The wraps sit at 12%, 25%, 38%, 51%, 64% and 77% of the grip. Alternating ±22°
                // makes them cross.
                float wrap_y = butt + grip_length * (0.12f + wrap * 0.13f);
                Box(pieces, leather, new Vector3(0f, wrap_y, 0f), new Vector3(girth * 2.4f, 0.014f * span, girth * 2.4f), Quaternion.Euler(0f, 0f, wrap % 2 == 0 ? 22f : -22f));
            }

            // Bronze fittings: the end cap, and a pommel below it.
            Cylinder(pieces, bronze, new Vector3(0f, butt, 0f), new Vector3(girth * 3f, 0.025f * span, girth * 3f), Quaternion.identity);
            Box(pieces, bronze, new Vector3(0f, butt - 0.035f * span, 0f), new Vector3(girth * 1.6f, 0.05f * span, girth * 2.6f), Quaternion.Euler(0f, 0f, 30f));

            // The head: a heavy iron slab on the mouth.
            float size = span * handleScale;
            Transform face = Box(pieces, iron, new Vector3(0f, mouth, 0f), new Vector3(headLength, headHeight, thickness), Quaternion.identity);

            // Caps at both ends of the head, a little taller and deeper than the slab.
            foreach (float side in new float[] { -1f, 1f })
            {
                // The caps are 0.05 × size wide and centered 0.025 × size past the slab's end, so
                // their inner faces touch the slab.
                Box(pieces, iron, new Vector3(side * (headLength * 0.5f + 0.025f * size), mouth, 0f), new Vector3(0.05f * size, headHeight * 1.3f, thickness * 1.1f), Quaternion.identity);
            }

            // The haft passes into the head through a bronze plate.
            Box(pieces, bronze, new Vector3(0f, mouth - headHeight * 0.5f, 0f), new Vector3(girth * 3.4f, 0.06f * size, girth * 3.4f), Quaternion.identity);

            // On each face: angled bronze trim strips and two bronze studs.
            foreach (float z in new float[] { -1f, 1f })
            {
                // This sits just outside the face rather than on its plane, so the trim is not
                // drawn into the slab.
                float offset = z * (thickness * 0.5f + 0.004f * size);
                foreach (float x in new float[] { -1f, 1f })
                {
                    Box(pieces, bronze, new Vector3(x * 0.09f * size, mouth - headHeight * 0.22f, offset), new Vector3(0.2f * size, 0.022f * size, 0.014f * size), Quaternion.Euler(0f, 0f, x * 32f));
                    Box(pieces, bronze, new Vector3(x * 0.2f * size, mouth + headHeight * 0.25f, offset), new Vector3(0.1f * size, 0.018f * size, 0.014f * size), Quaternion.Euler(0f, 0f, x * -20f));
                }
                foreach (int x in new int[] { -1, 1 })
                {
                    // 90° about X turns the cylinder's axis to Z, so the studs face outward.
                    Cylinder(pieces, bronze, new Vector3(x * 0.17f * size, mouth - 0.03f * size, offset), new Vector3(0.06f * size, 0.008f * size, 0.06f * size), Quaternion.Euler(90f, 0f, 0f));
                }
            }

            // Only the head slab casts shadows. Six slightly larger shells over it carry the
            // glowing crack layers.
            foreach (MeshRenderer renderer in pieces.GetComponentsInChildren<MeshRenderer>())
            {
                // This loop sees only the parts made so far. The shells and cores made later lose
                // their shadows in Part when they use the line shader.
                if (renderer.transform != face)
                {
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
            for (int band = 0; band < Bands; band++)
            {
                // Scales go from 1.03 to 1.04, so no two shells share a surface. Their render
                // queues order the draws.
                Transform shell = Box(pieces, bands[band], face.localPosition, face.localScale * (1.03f + 0.002f * band), Quaternion.identity);
                shell.name = "mjolnir_cracks";
                if (band == 0)
                {
                    // Only the first shell gets it, so each model has one.
                    shell.gameObject.AddComponent<MjolnirSparks>();
                }
            }

            // The cores: a glowing sphere with a halo on each face, set in a bronze ring.
            // One point light at the head's center serves both.
            List<Transform> glows = new List<Transform>();
            float coreRadius = headHeight * 0.46f;
            foreach (float z in new float[] { -1f, 1f })
            {
                float center = z * (thickness * 0.5f);
                Cylinder(pieces, bronze, new Vector3(0f, mouth, center + z * 0.006f * size),
                    new Vector3(coreRadius * 1.45f, 0.01f * size, coreRadius * 1.45f), Quaternion.Euler(90f, 0f, 0f));
                Transform glow = Part(PrimitiveType.Sphere, pieces, core, new Vector3(0f, mouth, center + z * 0.01f * size), Vector3.one * coreRadius, Quaternion.identity);
                glow.name = "mjolnir_core";

                // As a child, the halo is 1.45 times the core's size and follows its swelling.
                Part(PrimitiveType.Sphere, glow, coreHalo, Vector3.zero, Vector3.one * 1.45f, Quaternion.identity).name = "mjolnir_core_halo";
                glows.Add(glow);
            }
            model.cores = glows.ToArray();
            model.coreSize = coreRadius;

            GameObject glowHolder = new GameObject("mjolnir_glow");
            glowHolder.transform.SetParent(pieces, false);
            glowHolder.transform.localPosition = new Vector3(0f, mouth, 0f);

            Light light = glowHolder.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.5f, 0.75f, 1f);
            light.range = 1.8f;
            light.intensity = 0.7f;
            light.shadows = LightShadows.None;
            model.glowLight = light;
        }

        // The detailed model: MjolnirArt's primitive parts, head mesh and rune mesh, with
        // their own generated materials and a point light at the head.
        public static void BuildWhole(Transform meshTransform, Bounds meshBounds, Material baseMaterial)
        {
            Material[] materials = WholeMaterials(baseMaterial);

            Vector3 dimensions = meshBounds.size;
            int longest = Longest(dimensions);
            int second = Second(dimensions, longest);
            int depth = 3 - longest - second;

            // Which end of the mesh is the head, as the primitive model computes it.
            float direction = meshBounds.center[longest] >= 0f ? 1f : -1f;
            Vector3 axis = Axis(longest) * direction;
            float head = Mathf.Max(meshBounds.max[longest] * direction, meshBounds.min[longest] * direction);
            float handle = Mathf.Min(meshBounds.max[longest] * direction, meshBounds.min[longest] * direction);

            GameObject holder = new GameObject("mjolnir_model");
            holder.transform.SetParent(meshTransform, false);
            holder.transform.localRotation = Quaternion.LookRotation(Axis(depth), axis);
            MjolnirModel model = holder.AddComponent<MjolnirModel>();
            model.Whole = true;

            List<MjolnirArt.Part> pieces = MjolnirArt.Whole(head, handle, dimensions[longest],
                out float length, out float headY, out _, out MjolnirArt.MeshData head_hull, out MjolnirArt.MeshData runes);

            model.Length = length;
            model.HeadY = headY;
            // The first wood part (slot 1) keeps its shadows and every other part loses them. The
            // returned transform is not used here.
            Place(holder.transform, pieces, materials, 1);
            MeshPart(holder.transform, "mjolnir_head", head_hull, materials, true);
            // The runes cast no shadows.
            MeshPart(holder.transform, "mjolnir_runes", runes, materials, false);

            GameObject glow_holder = new GameObject("mjolnir_glow");
            glow_holder.transform.SetParent(holder.transform, false);
            glow_holder.transform.localPosition = new Vector3(0f, headY, 0f);

            Light light = glow_holder.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.62f, 0.8f, 1f);
            light.range = 1.4f;
            light.intensity = 0.45f;
            light.shadows = LightShadows.None;
            model.glowLight = light;
        }

        // The rune grip as its own object, built from MjolnirArt's grip parts.
        public static GameObject BuildGrip(Transform parent)
        {
            Material[] materials = WholeMaterials(null);
            GameObject grip = new GameObject("rune_grip");
            grip.transform.SetParent(parent, false);
            Place(grip.transform, MjolnirArt.Grip(), materials, 1);
            return grip;
        }

        // One part's hull as its own GameObject: the mesh gets one submesh per used material,
        // so each surface goes straight to its own slot with no per-piece objects.
        private static void MeshPart(Transform root, string name, MjolnirArt.MeshData data, Material[] materials, bool shadows)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(data.Vertices);
            mesh.SetUVs(0, data.Uvs);
            List<int> used = new List<int>();
            for (int m = 0; m < 6; m++)
            {
                if (data.Triangles[m].Count > 0)
                {
                    used.Add(m);
                }
            }
            // The submesh count must be set before SetTriangles writes to index i. Empty material
            // lists are left out, so submesh i draws with materials[used[i]]. The loop reads six
            // lists and six materials.
            mesh.subMeshCount = used.Count;
            Material[] slots = new Material[used.Count];
            for (int i = 0; i < used.Count; i++)
            {
                mesh.SetTriangles(data.Triangles[used[i]], i);
                slots[i] = materials[used[i]];
            }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject part = new GameObject(name);
            part.transform.SetParent(root, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = slots;
            if (!shadows)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        private static Transform Place(Transform root, List<MjolnirArt.Part> parts, Material[] materials, int mainMaterial)
        {
            Transform face = null;
            foreach (MjolnirArt.Part p in parts)
            {
                Transform part = Part(p.Kind == 1 ? PrimitiveType.Cylinder : PrimitiveType.Cube,
                    root, materials[p.Mat], p.Position, p.Scale, Quaternion.Euler(p.Euler));
                if (face == null && p.Mat == mainMaterial)
                {
                    face = part;
                }
                else
                {
                    MeshRenderer renderer = part.GetComponent<MeshRenderer>();
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
            return face;
        }

        private static Material[] WholeMaterials(Material baseMaterial)
        {
            // The materials are cached on the first call, and later base materials are ignored.
            // BuildGrip passes null, so if it runs first every slot except 4 is a copy of the line
            // material, ItemBase stays unset, and both stay that way.
            if (wholeMaterials != null)
            {
                return wholeMaterials;
            }
            if (baseMaterial != null)
            {
                ItemBase = baseMaterial;
            }
            Material[] m = new Material[6];
            // One material per slot, each over a texture generated by MjolnirArt.
            m[0] = Shine(Lit(baseMaterial, Make(MjolnirArt.IronPixels(true), 512, 256, TextureWrapMode.Clamp)));
            m[5] = Shine(Lit(baseMaterial, Make(MjolnirArt.IronPixels(false), 512, 256, TextureWrapMode.Repeat)));
            m[1] = Lit(baseMaterial, Make(MjolnirArt.WoodPixels(), 128, 512, TextureWrapMode.Repeat));
            m[2] = Shine(Lit(baseMaterial, Make(MjolnirArt.GoldPixels(), 64, 64, TextureWrapMode.Repeat)), 0.85f, 0.7f);
            m[3] = Shine(Lit(baseMaterial, Make(MjolnirArt.SilverPixels(), 64, 64, TextureWrapMode.Repeat)), 0.9f, 0.75f);
            // The runes use the unlit line material, drawn after the hull.
            m[4] = new Material(Combat.LineMaterial)
            {
                mainTexture = Make(MjolnirArt.RunePixels(), 512, 256, TextureWrapMode.Clamp),
                renderQueue = 3055,
                color = new Color(0.62f, 0.66f, 0.72f, 1f)
            };
            wholeMaterials = m;
            return m;
        }

        // Sets metallic and gloss under whichever property names the material's shader uses.
        internal static Material Shine(Material material, float metallic = 0.75f, float gloss = 0.62f)
        {
            // Every listed name the shader has is set, and missing ones are skipped.
            foreach (string name in new[] { "_Metallic", "_MetalicValue", "_Metal" })
            {
                if (material.HasProperty(name))
                {
                    material.SetFloat(name, metallic);
                }
            }
            foreach (string name in new[] { "_Glossiness", "_Smoothness", "_GlossMapScale", "_Gloss", "_MetalGloss" })
            {
                if (material.HasProperty(name))
                {
                    material.SetFloat(name, gloss);
                }
            }
            return material;
        }

        internal static Texture2D Make(Color[] pixels, int width, int height, TextureWrapMode wrap)
        {
            // Pixels must hold exactly width × height colors. Apply(true) rebuilds the mipmaps
            // from them.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true) { wrapMode = wrap };
            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        // Runs once per frame for all models: the pulse phase, the core's glow and tint, and
        // the brightness of each crack band.
        private static void UpdateShared()
        {
            // bands[0] stays null until CreateMaterials runs, since BuildWhole never fills it.
            if (sharedFrame == Time.frameCount || bands[0] == null)
            {
                return;
            }
            sharedFrame = Time.frameCount;
            // Phase lies in [0, 1). Example: Time.time 5.0 gives 1.8 / 3.2 = 0.5625, which is in
            // the fill.
            phase = Mathf.Repeat(Time.time, PulsePeriod) / PulsePeriod;

            float flicker = UnityEngine.Random.Range(-0.04f, 0.04f);
            float noise = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.4f);

            // Charge: the core swells. Fill: the bands light one after another. Hold, then fade.
            float charging = phase < ChargeEnd ? phase / ChargeEnd : 0f;
            float stroking = phase >= ChargeEnd && phase < FillEnd ? 1f - (phase - ChargeEnd) / (FillEnd - ChargeEnd) : 0f;
            // coreGlow runs from 0.55 to about 1.2. The charge term peaks at 0.35 as the charge
            // ends. At that moment the fill term starts at 0.45 and then decays, so the core is
            // brightest as the bands begin to fill.
            coreGlow = 0.55f + 0.2f * noise + 0.35f * charging * charging + 0.45f * stroking * stroking;
            float fillProgress = Mathf.Clamp01((phase - ChargeEnd) / (FillEnd - ChargeEnd));
            // Hold is 1 until HoldEnd, then falls linearly to 0 at the end of the period.
            float hold = phase < HoldEnd ? 1f : 1f - (phase - HoldEnd) / (1f - HoldEnd);
            float sum = 0f;
            for (int band = 0; band < Bands; band++)
            {
                // Band b starts once fillProgress × 6 passes b and is fully lit 1/1.6 of a band
                // later, so the bands fill in index order. Since Mark puts index by distance from
                // the center, this lights the cracks from the center outward. Example: fillProgress
                // 0.5 gives 3, so bands 0 to 2 are full and bands 3 to 5 are dark.
                float stroke = phase < ChargeEnd ? 0f : Mathf.Clamp01((fillProgress * Bands - band) * 1.6f) * hold;
                // The 0.14 floor keeps the cracks faintly visible at rest. One flicker value is
                // shared by all bands in a frame.
                float level = Mathf.Clamp01(0.14f + 0.86f * stroke + flicker);
                bands[band].color = new Color(level, level, level, 1f);
                sum += stroke;
            }
            filled = sum / Bands;

            // The brighter the core, the whiter its tint and the stronger its halo.
            float warmth = Mathf.Clamp01(coreGlow / 1.2f);
            core.color = new Color(Mathf.Lerp(0.55f, 1f, warmth), Mathf.Lerp(0.8f, 1f, warmth), 1f, 1f);
            coreHalo.color = new Color(0.45f, 0.75f, 1f, 0.12f + 0.3f * warmth);
        }

        private void Update()
        {
            // Whole models are not animated here.
            if (Whole)
            {
                // Disabling stops further Update calls, so a whole model's light keeps its build
                // values.
                enabled = false;
                return;
            }
            UpdateShared();
            if (cores != null)
            {
                // The cores swell with the glow.
                float scale = coreSize * (0.92f + 0.12f * coreGlow);
                foreach (Transform g in cores)
                {
                    if (g != null)
                    {
                        g.localScale = Vector3.one * scale;
                    }
                }
            }
            if (glowLight != null)
            {
                // This overrides the build value each frame. It ranges from about 0.725 when dark
                // to 2.15 with the core at full glow and all bands full.
                glowLight.intensity = 0.45f + 0.5f * coreGlow + 1.1f * filled;
            }
        }

        internal static int Longest(Vector3 v)
        {
            // On ties x wins over y, and y over z.
            return v.x >= v.y && v.x >= v.z ? 0 : (v.y >= v.z ? 1 : 2);
        }

        internal static int Second(Vector3 v, int longest)
        {
            int a = (longest + 1) % 3;
            int b = (longest + 2) % 3;
            // On ties the next axis in cyclic order wins.
            return v[a] >= v[b] ? a : b;
        }

        internal static Vector3 Axis(int index)
        {
            Vector3 v = Vector3.zero;
            v[index] = 1f;
            return v;
        }

        internal static Transform Box(Transform parent, Material material, Vector3 position, Vector3 scale, Quaternion rotation)
        {
            return Part(PrimitiveType.Cube, parent, material, position, scale, rotation);
        }

        internal static Transform Cylinder(Transform parent, Material material, Vector3 position, Vector3 scale, Quaternion rotation)
        {
            return Part(PrimitiveType.Cylinder, parent, material, position, scale, rotation);
        }

        private static Transform Part(PrimitiveType type, Transform parent, Material material, Vector3 position, Vector3 scale, Quaternion rotation)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            // Destroy waits until the end of the frame, while DestroyImmediate removes the
            // collider now, so the pieces never collide.
            DestroyImmediate(part.GetComponent<Collider>());

            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localRotation = rotation;
            part.transform.localScale = scale;

            MeshRenderer renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;

            if (Combat.LineMaterial != null && material != null && material.shader == Combat.LineMaterial.shader)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            return part.transform;
        }

        private static void CreateMaterials(Material baseMaterial)
        {
            if (iron != null)
            {
                return;
            }

            // The fixed seed makes every run draw the same cracks and scratches. Adding, removing
            // or reordering any random call in IronTexture or Crack changes the whole pattern.
            System.Random random = new System.Random(4242);
            Texture2D[] glowLayers = new Texture2D[Bands];
            for (int i = 0; i < Bands; i++)
            {
                glowLayers[i] = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            }
            iron = Lit(baseMaterial, IronTexture(random, glowLayers));
            wood = Lit(baseMaterial, Grain(new Color(0.24f, 0.14f, 0.09f), new Color(0.16f, 0.09f, 0.06f), 0.9f));
            leather = Lit(baseMaterial, Grain(new Color(0.20f, 0.11f, 0.07f), new Color(0.12f, 0.06f, 0.04f), 0.3f));
            bronze = Lit(baseMaterial, Grain(new Color(0.78f, 0.58f, 0.30f), new Color(0.60f, 0.42f, 0.20f), 0.2f));
            for (int i = 0; i < Bands; i++)
            {
                bands[i] = new Material(Combat.LineMaterial) { mainTexture = glowLayers[i], renderQueue = 3050 + i };
            }

            core = new Material(Combat.LineMaterial) { mainTexture = CoreTexture(), renderQueue = 3060 };
            coreHalo = new Material(Combat.LineMaterial) { mainTexture = HaloTexture(), renderQueue = 3061 };
        }

        private static Texture2D CoreTexture()
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            System.Random random = new System.Random(77);
            Color[] pixels = new Color[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
            {
                float n = Mathf.PerlinNoise((i % 64) * 0.12f, (i / 64) * 0.12f);
                pixels[i] = Color.Lerp(new Color(0.45f, 0.75f, 1.0f, 1f), new Color(0.85f, 0.95f, 1.0f, 1f), n);
            }

            // Wandering white streaks across the core.
            for (int s = 0; s < 10; s++)
            {
                float x = random.Next(64), y = random.Next(64);
                float a = (float)random.NextDouble() * Mathf.PI * 2f;
                for (int step = 0; step < 30; step++)
                {
                    a += ((float)random.NextDouble() - 0.5f) * 1.2f;
                    x += Mathf.Cos(a);
                    y += Mathf.Sin(a);
                    // C# % keeps the sign, so adding 64 wraps negative positions. Example: x -3.2
                    // truncates to -3, giving texel 61.
                    int px = (((int)x % 64) + 64) % 64;
                    int py = (((int)y % 64) + 64) % 64;
                    pixels[py * 64 + px] = Color.white;
                }
            }

            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        private static Texture2D HaloTexture()
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // d is 1 at 32 texels from the center, and alpha falls off as a square.
                    // Example: (48, 32) gives d 0.5, alpha 0.25. The corners are fully clear.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f)) / 32f;
                    float a = Mathf.Clamp01(1f - d);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            }
            texture.Apply(true);
            return texture;
        }

        internal static Material Lit(Material baseMaterial, Texture2D texture)
        {
            Material material = baseMaterial != null ? new Material(baseMaterial) : new Material(Combat.LineMaterial);
            material.mainTexture = texture;
            if (material.HasProperty("_Color"))
            {
                material.color = Color.white;
            }
            // Clearing the base material's maps keeps them from showing through the generated
            // texture.
            foreach (string name in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_SpecGlossMap", "_OcclusionMap" })
            {
                if (material.HasProperty(name))
                {
                    material.SetTexture(name, null);
                }
            }
            return material;
        }

        // Layered noise over a steel base, darker toward the edges, with scattered scratches
        // and a network of cracks whose glow goes into the band layers.
        private static Texture2D IronTexture(System.Random random, Texture2D[] glowLayers)
        {
            Color[] pixels = new Color[256 * 256];
            Color[][] light = new Color[Bands][];
            for (int layer = 0; layer < Bands; layer++)
            {
                light[layer] = new Color[256 * 256];
            }
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float n = Mathf.PerlinNoise(x * 0.03f, y * 0.03f) * 0.6f + Mathf.PerlinNoise(x * 0.15f + 30f, y * 0.15f) * 0.4f;
                    float steelValue = Mathf.Lerp(0.42f, 0.62f, n);
                    // Texels within 24 of the border are darkened, down to 0.7 at the edge.
                    // Example: x 12 gives 0.5, so the factor is 0.85.
                    float edge = Mathf.Min(Mathf.Min(x, 255 - x), Mathf.Min(y, 255 - y)) / 24f;
                    steelValue *= Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(edge));
                    pixels[y * 256 + x] = new Color(steelValue, steelValue * 1.01f, steelValue * 1.04f, 1f);
                }
            }

            // Scattered short scratches, then the cracks: fifteen from around the center
            // outward and eight short ones from the corners.
            for (int mark = 0; mark < 26; mark++)
            {
                int x = 20 + random.Next(216), y = 20 + random.Next(216);
                int strokes = 2 + random.Next(3);
                for (int s = 0; s < strokes; s++)
                {
                    float heading = random.Next(4) * Mathf.PI / 4f;
                    int length = 6 + random.Next(9);
                    Stroke(pixels, 256, x + random.Next(7) - 3, y + random.Next(7) - 3, heading, length, 1,
                        new Color(0.2f, 0.2f, 0.22f, 1f));
                }
            }
            int fractures = 15;
            for (int c = 0; c < fractures; c++)
            {
                // Fifteen evenly spaced angles, each pushed forward by up to 0.6 of its slot. The
                // cracks start 14 to 22 texels from the center.
                float theta = (c + (float)random.NextDouble() * 0.6f) / fractures * Mathf.PI * 2f;
                float anchor = 14f + (float)random.NextDouble() * 8f;
                Crack(pixels, light, 256, random, 128f + Mathf.Cos(theta) * anchor, 128f + Mathf.Sin(theta) * anchor, theta, 70 + random.Next(70), 2.8f, 0);
            }
            for (int c = 0; c < 8; c++)
            {
                // Each start is within 50 texels of an edge on both axes. A crack whose first step
                // leaves the margin draws nothing.
                float x = random.Next(2) == 0 ? random.Next(50) : 256 - random.Next(50);
                float y = random.Next(2) == 0 ? random.Next(50) : 256 - random.Next(50);
                Crack(pixels, light, 256, random, x, y, (float)random.NextDouble() * Mathf.PI * 2f, 20 + random.Next(30), 1.2f, 2);
            }

            Texture2D steel = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            steel.SetPixels(pixels);
            steel.Apply(true);
            for (int layer = 0; layer < Bands; layer++)
            {
                glowLayers[layer].SetPixels(light[layer]);
                glowLayers[layer].Apply(true);
            }
            return steel;
        }

        // One crack: a wandering course pulled back toward its starting heading, thinning as it
        // goes and branching off at a shallow angle up to two generations deep.
        private static void Crack(Color[] iron, Color[][] light, int size, System.Random random, float x, float y, float angle, int length, float width, int depth)
        {
            float heading = angle;
            for (int step = 0; step < length; step++)
            {
                angle += ((float)random.NextDouble() - 0.5f) * 0.6f;
                // Each step pulls 8% back toward the starting heading. LerpAngle works in degrees
                // so it wraps across 360.
                angle = Mathf.LerpAngle(angle * Mathf.Rad2Deg, heading * Mathf.Rad2Deg, 0.08f) * Mathf.Deg2Rad;

                x += Mathf.Cos(angle);
                y += Mathf.Sin(angle);
                // Leaving the one-texel margin ends this crack and any branches it would have
                // made.
                if (x < 1 || y < 1 || x > size - 2 || y > size - 2)
                {
                    return;
                }

                // The crack thins linearly. Example: width 2.8 starts at 3.3 and ends near 1.34.
                float thickness = width * (1f - 0.7f * step / length) + 0.5f;
                Mark(iron, light, size, x, y, thickness);

                // The main crack branches with odds of 1 in 22 per step and a first branch 1 in
                // 30. Second branches never branch. A branch runs half the remaining length plus 0
                // to 11.
                if (depth < 2 && random.Next(depth == 0 ? 22 : 30) == 0)
                {
                    float side = random.Next(2) == 0 ? 1f : -1f;
                    Crack(iron, light, size, random, x, y, angle + side * (0.5f + (float)random.NextDouble() * 0.6f),
                        (length - step) / 2 + random.Next(12), thickness * 0.6f, depth + 1);
                }
            }
        }

        // One point of a crack: the dark channel in the iron, and its glow in the band layer
        // that matches its distance from the texture's center.
        private static void Mark(Color[] iron, Color[][] light, int size, float x, float y, float thickness)
        {
            // The reach is the thickness plus 2 texels, for the glow's falloff beyond the dark
            // channel.
            int radius = Mathf.CeilToInt(thickness + 2f);
            float half = size * 0.5f;
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    int px = (int)x + dx, py = (int)y + dy;
                    if (px < 0 || py < 0 || px >= size || py >= size)
                    {
                        continue;
                    }
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    int o = py * size + px;
                    if (d <= thickness)
                    {
                        iron[o] = new Color(0.05f, 0.05f, 0.07f, 1f);
                    }
                    // The band layer comes from the Chebyshev distance to the center, so the bands
                    // are square rings. Example, size 256: texel (200, 128) gives 72 / 128 × 6 =
                    // 3.375, so layer 3. The clamp is needed because a border texel reaches 128 /
                    // 128 × 6 = 6.
                    int layer = Mathf.Clamp((int)(Mathf.Max(Mathf.Abs(px - half), Mathf.Abs(py - half)) / half * Bands), 0, Bands - 1);
                    // The crack's core glows fully, and the fringe fades from 0.55. The 0.01 keeps
                    // the divisor above zero.
                    float glow = d <= thickness * 0.5f ? 1f : Mathf.Clamp01(1f - (d - thickness * 0.5f) / (radius - thickness * 0.5f + 0.01f)) * 0.55f;
                    Color mark = d <= thickness * 0.5f ? new Color(0.85f, 0.95f, 1f, 1f) : new Color(0.35f, 0.65f, 1f, glow);
                    // Keeping the higher alpha stops crossing cracks from dimming each other.
                    if (mark.a > light[layer][o].a)
                    {
                        light[layer][o] = mark;
                    }
                }
            }
        }

        // A straight scratch in texel space, wrapped at the texture edges.
        private static void Stroke(Color[] pixels, int size, int x0, int y0, float angle, int length, int width, Color color)
        {
            for (int step = 0; step < length; step++)
            {
                int x = x0 + Mathf.RoundToInt(Mathf.Cos(angle) * step);
                int y = y0 + Mathf.RoundToInt(Mathf.Sin(angle) * step);
                for (int dy = -width; dy <= width; dy++)
                {
                    for (int dx = -width; dx <= width; dx++)
                    {
                        // The scratches wrap, matching the steel texture's Repeat mode.
                        int px = ((x + dx) % size + size) % size;
                        int py = ((y + dy) % size + size) % size;
                        pixels[py * size + px] = color;
                    }
                }
            }
        }

        internal static Texture2D Grain(Color light, Color dark, float streaks)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // streaks scales only the Y frequency. Wood at 0.9 gives 0.72 against 0.08
                    // along X, so its grain runs along X. Bronze at 0.2 is nearly even.
                    float n = Mathf.PerlinNoise(x * 0.08f, y * 0.8f * streaks + 3f) * 0.7f + Mathf.PerlinNoise(x * 0.4f, y * 0.4f) * 0.3f;
                    texture.SetPixel(x, y, Color.Lerp(dark, light, n));
                }
            }
            texture.Apply(true);
            return texture;
        }

    }
}
