/*
 * Builds a procedural cane model under a given mesh transform and records its length and grip
 * offset on a component attached to the model root. Build sizes every piece from the longest
 * dimension of the mesh bounds and turns the root so its local up runs along that dimension. It
 * shares three static materials across every cane it builds; they are made on the first call from
 * two generated textures and a flat grain.
 */
using BepInEx;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Njord's cane, built from primitives over the item's own mesh: a hardwood
    // shaft with a brass foot and a silver collar, and a silver hooked head that
    // ends in a knob. Emission and rim light are switched off on its materials.
    internal class CaneModel : MonoBehaviour
    {
        public float Length;
        public Vector3 GripLocal;   // the grip, as a child-local offset

        /// <summary>
        /// Shared by every cane. Build fills all three together on its first call, so wood alone
        /// being null stands for all three.
        /// </summary>
        private static Material wood;
        private static Material silver;
        private static Material brass;

        public static void Build(Transform meshTransform, Bounds meshBounds, Material baseMaterial)
        {
            if (wood == null)
            {
                wood = MjolnirModel.Lit(baseMaterial, Mahogany());
                silver = MjolnirModel.Lit(baseMaterial, EngravedSilver());
                brass = MjolnirModel.Lit(baseMaterial, MjolnirModel.Grain(
                    new Color(0.78f, 0.6f, 0.32f), new Color(0.58f, 0.43f, 0.2f), 0.2f));
                // Emission and rim colour are zeroed only where the shader has those properties,
                // and the emission keyword is turned off for all three, so none of the surfaces
                // glows.
                foreach (Material m in new[] { wood, silver, brass })
                {
                    if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", Color.black); }
                    m.DisableKeyword("_EMISSION");
                    if (m.HasProperty("_RimColor")) { m.SetColor("_RimColor", Color.black); }
                }
            }
            Vector3 size = meshBounds.size;
            int longest = MjolnirModel.Longest(size);
            // The axis indices 0, 1 and 2 sum to 3, so when the two returned indices differ this
            // yields the remaining third axis.
            int depth = 3 - longest - MjolnirModel.Second(size, longest);
            float len = size[longest];

            GameObject model = new GameObject("njord_cane_model");
            model.transform.SetParent(meshTransform, false);
            // Local up follows the longest axis and local forward the third axis, so the hook,
            // built in the y–z plane, bends across the depth axis.
            model.transform.localRotation = Quaternion.LookRotation(MjolnirModel.Axis(depth), MjolnirModel.Axis(longest));
            CaneModel cane = model.AddComponent<CaneModel>();
            Transform t = model.transform;

            float cane_len = len * 0.55f;
            float shaft = len * 0.011f;
            cane.Length = cane_len;

            // The hardwood shaft, with a brass cap at its foot and a silver
            // collar near the top.
            float top = -len * 0.05f;
            // With len = 2 the cane is 1.1 long and shaft is 0.022. The wood then spans -1.1 to
            // -0.1, centred at -0.6, and half that span is passed as the y scale.
            float bottom = -cane_len;
            MjolnirModel.Cylinder(t, wood, new Vector3(0f, (top + bottom) * 0.5f, 0f),
                new Vector3(shaft * 2f, (top - bottom) * 0.5f, shaft * 2f), Quaternion.identity);
            MjolnirModel.Cylinder(t, brass, new Vector3(0f, bottom - len * 0.008f, 0f),
                new Vector3(shaft * 2.1f, len * 0.018f, shaft * 2.1f), Quaternion.identity);
            MjolnirModel.Cylinder(t, silver, new Vector3(0f, -len * 0.035f, 0f),
                new Vector3(shaft * 3f, len * 0.025f, shaft * 3f), Quaternion.identity);

            // The silver hook: an arc around a centre set forward of the shaft,
            // joined to the shaft's top; the grip sits inside it.
            float hookRadius = len * 0.045f;
            Vector3 hookCenter = new Vector3(0f, -len * 0.005f, hookRadius);
            // With len = 2 the hook radius is 0.09 and the grip lands at (0, 0.1108, 0.0585). That
            // is 1.4 shaft widths above the arc's top, pulled back about a third of a radius
            // toward the shaft.
            cane.GripLocal = hookCenter + new Vector3(0f, hookRadius + shaft * 1.4f, -hookRadius * 0.35f);

            System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i <= 12; i++)
            {
                // The angle runs from π to -0.75 rad over 13 points. At π the point sits one
                // radius behind hookCenter, on the shaft line; it then rises over the top at π/2,
                // reaches the front at 0 and ends curling below the centre.
                float angle = Mathf.Lerp(Mathf.PI, -0.75f, i / 12f);
                points.Add(hookCenter + new Vector3(0f, Mathf.Sin(angle) * hookRadius, Mathf.Cos(angle) * hookRadius));
            }
            // The prepended point at -0.03·len makes the first segment a straight riser from the
            // collar up to where the arc begins.
            points.Insert(0, new Vector3(0f, -len * 0.03f, 0f));
            for (int i = 0; i < points.Count - 1; i++)
            {
                Vector3 from = points[i];
                Vector3 to = points[i + 1];
                // points.Count is 14 here, so thickness falls from 2.9 shaft widths on the riser
                // to about 2.3 on the last segment, 12/14 of the way toward 2.2.
                float radius = shaft * Mathf.Lerp(2.9f, 2.2f, i / (float)points.Count);
                MjolnirModel.Cylinder(t, silver, (from + to) * 0.5f, new Vector3(radius, Vector3.Distance(from, to) * 0.6f, radius), Quaternion.FromToRotation(Vector3.up, to - from));
            }
            // A knob at the end of the hook.
            Transform knob = MjolnirModel.Cylinder(t, silver, points[points.Count - 1],
                new Vector3(shaft * 3f, shaft * 1.4f, shaft * 3f), Quaternion.identity);
            knob.name = "cane_knob";

            foreach (MeshRenderer r in t.GetComponentsInChildren<MeshRenderer>())
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Sampling noise at 0.35 per step in x but 0.03 in y stretches features about twelve times
        /// along y, giving streaks that run the texture's length. A finer octave at 0.3 weight adds
        /// figure.
        /// </summary>
        private static Texture2D Mahogany()
        {
            Texture2D noise = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float grain = Mathf.PerlinNoise(x * 0.35f, y * 0.03f) * 0.7f + Mathf.PerlinNoise(x * 1.1f, y * 0.1f) * 0.3f;
                    noise.SetPixel(x, y, Color.Lerp(new Color(0.2f, 0.07f, 0.04f), new Color(0.42f, 0.15f, 0.08f), grain));
                }
            }
            noise.Apply(true);
            return noise;
        }

        // Silver with dark engraved lines over a faint noise.
        private static Texture2D EngravedSilver()
        {
            Texture2D noise = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // band is a product of warped sine and cosine waves. Wherever it comes within
                    // 0.12 of zero, the pixel is darkened to 45%, tracing the engraved lines.
                    float band = Mathf.Sin(x * 0.4f + Mathf.Sin(y * 0.25f) * 2.2f) * Mathf.Cos(y * 0.3f - Mathf.Sin(x * 0.2f));
                    float tone = Mathf.Lerp(0.62f, 0.85f, Mathf.PerlinNoise(x * 0.2f, y * 0.2f));
                    Color c = new Color(tone, tone, tone * 1.03f);
                    if (Mathf.Abs(band) < 0.12f) { c *= 0.45f; }
                    // Multiplying a Color by a float scales alpha too, so alpha is reset to 1
                    // after darkening.
                    c.a = 1f;
                    noise.SetPixel(x, y, c);
                }
            }
            noise.Apply(true);
            return noise;
        }
    }
}
