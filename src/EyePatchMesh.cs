using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// The leather eyepatch that Odin wears, shaped to the face it sits on, with a strap
    /// running around the head.
    /// </summary>
    class EyePatchMesh
    {
        // One sub-mesh per surface: the leather and the strap get different materials.
        public const int Leather = 0;
        public const int Strap = 1;
        /// <summary>
        /// Must equal the number of lists in Triangles.
        /// </summary>
        public const int Parts = 2;

        /// <summary>
        /// Half the width and half the height of the patch's ellipse, along z and y.
        /// </summary>
        public const float Width = 0.022f;
        public const float Height = 0.018f;

        public EyePatchMesh()
        {
        }

        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector2> Uv = new List<Vector2>();
        public readonly List<int>[] Triangles = { new List<int>(), new List<int>() };

        /// <summary>
        /// How far the middle of the patch bulges out beyond its rim.
        /// </summary>
        const float Bulge = 0.003f;

        /// <summary>
        /// Clearance between the skin and the patch or strap.
        /// </summary>
        const float Gap = 0.005f;

        /// <summary>
        /// The width of the strap.
        /// </summary>
        const float StrapWidth = 0.011f;

        const int Rings = 8, Sides = 28;

        /// <summary>
        /// Each part takes its first index from Vertices.Count, so either can be built first.
        /// </summary>
        public static EyePatchMesh Build()
        {
            var patch = new EyePatchMesh();
            patch.Patch();
            patch.Band();
            return patch;
        }

        /// <summary>
        /// The depth of the face at a point beside the eye, interpolated bilinearly from <see cref="Face"/>.
        /// </summary>
        static float FaceAt(float y, float z)
        {
            // Clamping below Rows keeps i+1 at most Rows, so points off the grid take its edge
            // values. The grid spans y 0.143–0.211 and z -0.007–0.077, and the patch (y
            // 0.159–0.195, z 0.015–0.059) lies inside it.
            float fy = Mathf.Clamp((y - FaceTop) / YStep, 0f, Rows - 0.001f);
            float fz = Mathf.Clamp((z - FaceFront) / ZStep, 0f, Cols - 0.001f);
            int i = (int)fy, j = (int)fz;
            float u = fy - i, v = fz - j;
            float a = Mathf.Lerp(Face[i, j], Face[i, j + 1], v);
            float b = Mathf.Lerp(Face[i + 1, j], Face[i + 1, j + 1], v);
            return Mathf.Lerp(a, b, u);
        }

        /// <summary>
        /// The patch: a domed ellipse over the eye. A plane is fitted to the face around the rim,
        /// so the patch lies along the face instead of following its every dip.
        /// </summary>
        void Patch()
        {
            float meanDepth = 0f, slopeY = 0f, slopeZ = 0f, sumYY = 0f, sumZZ = 0f;
            for (int i = 0; i < Sides; i++)
            {
                float ay = 2f * Mathf.PI * i / 28;
                float dy = Mathf.Sin(ay) * Height, dz = Mathf.Cos(ay) * Width;
                // meanDepth is the mean face depth over 28 rim points, so the offsets below average
                // to zero.
                meanDepth += FaceAt(Eye.y + dy, Eye.z + dz) / Sides;
            }
            for (int i = 0; i < Sides; i++)
            {
                float ay = 2f * Mathf.PI * i / Sides;
                float dy = Mathf.Sin(ay) * Height, dz = Mathf.Cos(ay) * Width;
                float off = FaceAt(Eye.y + dy, Eye.z + dz) - meanDepth;
                // Least-squares slopes. Over evenly spaced angles, sin and cos sum to zero against
                // each other, so the y and z slopes can be fitted separately. sumYY = 14 × 0.018² ≈
                // 0.0045.
                slopeY += off * dy;
                slopeZ += off * dz;
                sumYY += dy * dy;
                sumZZ += dz * dz;
            }
            slopeY /= sumYY;
            slopeZ /= sumZZ;

            int centre = Vertices.Count;
            for (int i = 0; i <= Rings; i++)
            {
                float rise = (float)i / Rings;
                // The centre is vertex centre, and ring i starts at centre + 1 +
                // (i-1)·Sides. That makes 225 vertices.
                int sides = i == 0 ? 1 : Sides;  // the centre is a single vertex
                for (int j = 0; j < sides; j++)
                {
                    float angle = 2f * Mathf.PI * j / Sides;
                    float dy = Mathf.Sin(angle) * Height * rise;
                    float dz = Mathf.Cos(angle) * Width * rise;

                    // Lie on the fitted plane, but never closer to the face than a small margin.
                    float skin = Mathf.Max(meanDepth + (slopeY * dy) + (slopeZ * dz),
                        FaceAt(Eye.y + dy, Eye.z + dz) + 0.0025f);

                    // The dome adds 0.003 at the centre and nothing at the rim, where rise is 1.
                    float z = skin + Gap + Bulge * (1f - (rise * rise));
                    // Depth is positive but placed on -x, the side Eye lies on.
                    Vertices.Add(new Vector3(-z, Eye.y + dy, Eye.z + dz));
                    // Maps the patch onto the disc of radius 0.5 in the texture. EyePatchSkin
                    // darkens that disc beyond 0.47 for the rim.
                    Uv.Add(new Vector2(0.5f + (Mathf.Cos(angle) * 0.5f * rise), 0.5f + (Mathf.Sin(angle) * 0.5f * rise)));
                }
            }

            for (int j = 0; j < Sides; j++)
            {
                Triangles[Leather].AddRange(new[] { centre, centre + 1 + ((j + 1) % Sides), centre + 1 + j });
            }
            // Joins ring i to ring i+1, giving 28 + 7·56 = 420 triangles in all. The % wrap closes
            // each ring without a seam vertex.
            for (int i = 1; i < Rings; i++)
            {
                int inner = centre + 1 + ((i - 1) * Sides), outer = inner + Sides;
                for (int j = 0; j < Sides; j++)
                {
                    int j2 = (j + 1) % Sides;
                    Triangles[Leather].AddRange(new[] { inner + j, inner + j2, outer + j, inner + j2, outer + j2, outer + j });
                }
            }
        }

        /// <summary>
        /// Distance from the centre of the head to the strap, sampled evenly around the head.
        /// </summary>
        static readonly float[] StrapRadius =
        {
            0.0989f, 0.106f, 0.1155f, 0.1126f, 0.1088f, 0.1025f, 0.1006f, 0.0915f, 0.084f, 0.0789f, 0.0756f, 0.0738f, 0.0732f, 0.0738f, 0.0755f, 0.0782f, 0.0796f, 0.0822f, 0.0865f, 0.0877f, 0.0861f, 0.085f, 0.0845f, 0.0853f, 0.0894f, 0.0834f, 0.0774f, 0.072f, 0.0675f, 0.064f,
            0.058f, 0.0503f, 0.0478f, 0.0476f, 0.0463f, 0.0445f, 0.0425f, 0.041f, 0.0403f, 0.0424f, 0.0507f, 0.0582f, 0.0656f, 0.0754f, 0.0844f, 0.0847f, 0.0892f, 0.0954f
        };

        static readonly Vector3 StrapCenter = new Vector3(0f, 0f, -0.004f);

        /// <summary>
        /// The strap's height keyed by the angle around the head, in degrees.
        /// </summary>
        static readonly float[] StrapKeyAngle = { -180f, -120f, -60f, -25f, 0f, 15f, 40f, 90f, 140f, 180f };
        static readonly float[] StrapKeyHeight = { 0.205f, 0.236f, 0.249f, 0.237f, 0.221f, 0.198f, 0.187f, 0.183f, 0.19f, 0.205f };

        /// <summary>
        /// The height of the strap at <paramref name="radians"/> around the head, interpolated smoothly between its keys.
        /// </summary>
        public static float StrapHeight(float radians)
        {
            // Wraps t into [-180, 180). The keys span that range and must ascend.
            float t = Mathf.Repeat((radians * Mathf.Rad2Deg) + 180f, 360f) - 180f;
            for (int i = 0; i < StrapKeyAngle.Length - 1; i++)
            {
                // SmoothStep leaves zero slope at every key. For example, t = -90 gives
                // lerp(0.236, 0.249, 0.5) = 0.2425.
                if (t <= StrapKeyAngle[i + 1])
                {
                    float s = Mathf.SmoothStep(0f, 1f, (t - StrapKeyAngle[i]) / (StrapKeyAngle[i + 1] - StrapKeyAngle[i]));
                    return Mathf.Lerp(StrapKeyHeight[i], StrapKeyHeight[i + 1], s);
                }
            }
            // Reached only when no comparison holds, as with a NaN angle.
            return StrapKeyHeight[0];
        }

        /// <summary>
        /// The strap: a ribbon around the head, following the smoothed radius and the keyed height.
        /// </summary>
        void Band()
        {
            int count = StrapRadius.Length;
            int basis = Vertices.Count;
            // count+1 pairs: the last pair repeats angle 0 at 2π so u can reach 8.
            for (int i = 0; i <= count; i++)
            {
                int j = i % count;
                float radians = Mathf.PI * 2f * i / count;
                float before = StrapRadius[(j + count - 1) % count];
                float after = StrapRadius[(j + 1) % count];
                // 1-2-1 smoothing whose weights sum to 4. For example, i=1 gives (0.0989 + 0.212 +
                // 0.1155)/4 + 0.005 ≈ 0.1116.
                float z = ((before + (StrapRadius[j] * 2f) + after) * 0.25f) + Gap;

                // Angle 0 points along -x, the patch side; radians also index StrapRadius.
                Vector3 outward = new Vector3(-Mathf.Cos(radians), 0f, Mathf.Sin(radians));
                Vector3 centre = StrapCenter + (outward * z) + (Vector3.up * StrapHeight(radians));

                // Tilt the ribbon with the slope of the strap's height.
                float climb = (StrapHeight(radians + 0.01f) - StrapHeight(radians - 0.01f)) / (0.02f * z);
                Vector3 side = new Vector3(Mathf.Sin(radians), climb, Mathf.Cos(radians)).normalized;
                Vector3 side2 = Vector3.Cross(outward, side).normalized;
                // The flip keeps the first vertex of each pair on top, matching v = 1, so the
                // winding stays consistent.
                if (side2.y < 0f)
                {
                    side2 = -side2;
                }

                Vertices.Add(centre + (side2 * (StrapWidth / 2f)));
                Vertices.Add(centre - (side2 * (StrapWidth / 2f)));
                Uv.Add(new Vector2((float)i / count * 8f, 1f));
                Uv.Add(new Vector2((float)i / count * 8f, 0f));
            }

            for (int i = 0; i < count; i++)
            {
                // Pair i is a and a+1; pair i+1 is a+2 and a+3, which exists because of the extra
                // pair.
                int a = basis + (i * 2);

                // Both windings, so the strap shows from either side.
                Triangles[Strap].AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
                Triangles[Strap].AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
            }
        }

        /// <summary>
        /// The centre of the patch, in head space.
        /// </summary>
        public static readonly Vector3 Eye = new Vector3(-0.098f, 0.177f, 0.037f);

        const int Rows = 8, Cols = 8;
        const float FaceTop = 0.143f, FaceFront = -0.007f;
        const float YStep = 0.0085f, ZStep = 0.0105f;

        /// <summary>
        /// The depth of the face around the eye, sampled on a grid: rows step in y, columns in z.
        /// </summary>
        static readonly float[,] Face =
        {
            { 0.1483f, 0.1459f, 0.1319f, 0.1157f, 0.1077f, 0.0989f, 0.0854f, 0.0702f, 0.0552f },
            { 0.1462f, 0.1434f, 0.1175f, 0.1103f, 0.1044f, 0.0981f, 0.0851f, 0.0696f, 0.0546f },
            { 0.1387f, 0.1369f, 0.114f,  0.1041f, 0.0982f, 0.0945f, 0.0822f, 0.0648f, 0.0498f },
            { 0.1332f, 0.1313f, 0.1101f, 0.0979f, 0.0937f, 0.0905f, 0.0793f, 0.0618f, 0.0468f },
            { 0.1276f, 0.1257f, 0.1061f, 0.0952f, 0.0909f, 0.0865f, 0.0774f, 0.0685f, 0.0535f },
            { 0.1192f, 0.1168f, 0.105f,  0.098f,  0.0938f, 0.0906f, 0.0821f, 0.0713f, 0.0563f },
            { 0.116f,  0.1154f, 0.114f,  0.11f,   0.1048f, 0.0996f, 0.0887f, 0.0767f, 0.0617f },
            { 0.1126f, 0.1114f, 0.1094f, 0.106f,  0.1056f, 0.1052f, 0.0925f, 0.0805f, 0.0655f },
            { 0.1061f, 0.1051f, 0.103f,  0.0991f, 0.0909f, 0.0804f, 0.0662f, 0.054f,  0.039f }
        };
    }
}
