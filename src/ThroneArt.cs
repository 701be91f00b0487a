/*
 * Procedurally builds the meshes of a goat-drawn chariot: the cart body with its seats, the yoke
 * with the goats' collars, and one wheel. It also supplies the colour functions that paint them:
 * oak, a carved rune board, iron and cut stone. Each Build method creates a MeshData and fills it
 * through Plank, Seat, SeatBase, Peg and Runes, which append vertices, UVs and triangles tagged
 * with a material index. A single integer seed, passed by ref through the seat helpers, gives each
 * plank its own UV offset so the grain never repeats from board to board. The colour functions are
 * pure functions of (u, v) built on Noise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static partial class ThroneArt
    {
        // Materials.
        public const int Chariot = 3;
        public const int GoatWhite = 4;
        public const int GoatDark = 5;
        /// <summary>
        /// The C-prefixed values are the material indices passed as the mat argument of every
        /// chariot, yoke and wheel part. They are numbered apart from Chariot and the goat values
        /// above, which reuse 3, 4 and 5.
        /// </summary>
        public const int CWood = 0;
        public const int CRunes = 1;
        public const int CIron = 2;
        public const int CPeg = 3;
        public const int CPelt = 4;
        /// <summary>
        /// The axle sits at height WheelRadius, and Wheel() builds the wheel around its own origin,
        /// so a wheel mounted on the axle reaches down to y = 0.
        /// </summary>
        public const float WheelRadius = 0.8f;
        public const float WheelX = 0.98f;
        public const float AxleZ = -0.25f;
        public const float GoatScale = 1.3f;
        /// <summary>
        /// PassengerFacing tells index 0 apart from every other index, so the bench is built as
        /// exactly two seats set back to back.
        /// </summary>
        public const int Passengers = 2;
        public const float DriverSeatWidth = 0.98f;
        public const float DriverSeatZ = 0.78f;
        public const float SeatBoardY = 0.42f;
        public const float BenchBoardY = 0.56f;
        public const float PassengerSeatWidth = 1.3f;
        public const float PassengerDepth = 0.46f;
        public const float PassengerBackZ = -0.56f;
        /// <summary>
        /// This is the height of the floor boards' centre; BuildChariot places the driver's seat at
        /// FloorY + SeatBoardY and the bench at FloorY + BenchBoardY.
        /// </summary>
        public const float FloorY = 0.98f;
        public const float CartFront = 1.05f;
        public const float CartBack = -1.05f;
        public const float SideX = 0.84f;

        /// <summary>
        /// Plank UVs are half-extents divided by this value, so a value of 1 gives one texture unit
        /// per world unit on planks of every size.
        /// </summary>
        private const float WoodTile = 1f;
        /// <summary>
        /// Runes writes its UVs at twice the world length, and RuneCut halves u and v again, so a
        /// cell is RuneCell wide in world units on the board.
        /// </summary>
        public const float RuneCell = 0.15f;
        public const float RuneStrip = 0.13f;

        // The throne's three standing places.
        public const int Forest = 0, Asgard = 1, Sea = 2;
        /// <summary>
        /// Eleven, which matches the S indices 0 through 10.
        /// </summary>
        public const int Slots = 11;

        public const int FBark = 0, FWood = 1, FKnot = 2, FMoss = 3, FLeaf = 4, FStone = 5, FFungus = 6;

        public const int AGold = 0, AKnot = 1, ADark = 2, AVelvet = 3, AGem = 4, ARaven = 5;
        public const int ARunes = 6;
        public const int AWoodKnot = 7;
        public const int ABlack = 8;

        public const int SWood = 0, SSide = 1, SBack = 2, SApron = 3, SCushion = 4, STrim = 5, SIce = 6,
                         SIceDeep = 7, SFrost = 8, SLacquer = 9, SFur = 10;

        public const int CrownBoughs = 10;
        public const float BarkTileSize = 0.9f;
        public const int RingRunes = 24;
        public const float RingRuneRadius = 1.18f;
        public const float RingDoorHinge = 0.64f;
        public const float RavenScale = 0.85f;
        public const float PedestalHeight = 0.70f;
        /// <summary>
        /// Works out to 0.70 + 0.09 = 0.79.
        /// </summary>
        public const float RavenPerch = PedestalHeight + 0.09f;
        private const float RavenDrop = 0.08f;
        public const float PlinthRadius = 1.68f;
        public const float SeaPanelX = 0.41f;
        public const float SeaPanelT = 0.06f;
        public const float SeaBossR = 0.20f;
        public const float SeaLift = 1.8f;
        public const float SpoutScale = 1.7f;
        public const int SeaSteps = 4;
        public const float StepRadius = 0.5f;
        public const int TexSize = 256;

        static Vector2[] sideOutline;
        static Vector4 sideBounds;

        /// <summary>
        /// Index 0 faces +z, toward the yoke; any other index faces -z.
        /// </summary>
        public static float PassengerFacing(int i) { return i == 0 ? 1f : -1f; }
        /// <summary>
        /// Each seat is centred half a depth away from the shared back: i = 0 gives -0.56 + 0.23 =
        /// -0.33, and i = 1 gives -0.56 - 0.23 = -0.79.
        /// </summary>
        public static float PassengerZ(int i) { return PassengerBackZ + PassengerFacing(i) * PassengerDepth * 0.5f; }

        // Where her hips settle (yaw 0).
        public static Vector3 PassengerSpot(int i) { return new Vector3(0f, 1.41f, PassengerZ(i)); }
        /// <summary>
        /// The hips sit 0.325 above PassengerSpot and 0.04 back from the facing direction; for i =
        /// 0 that is z = -0.33 - 0.04 = -0.37.
        /// </summary>
        public static Vector3 PassengerHips(int i)
        {
            return new Vector3(0f, 1.735f, PassengerZ(i) - PassengerFacing(i) * 0.04f);
        }

        // The rein points on GoatSpots[goat], on the goat's own side of the yoke.
        public static Vector3 ReinYoke(int goat, int k)
        {
            // side is +1 for a goat at negative x and -1 otherwise, so the rein point always moves
            // 0.1 * GoatScale = 0.13 toward x = 0. k = 0 gives a point 0.08 up and 0.11 behind the
            // yoke; any other k gives a point 0.09 up at the yoke's own z, which is where
            // BuildYoke hangs the rein ring.
            Vector3 s = GoatSpots[goat];
            float side = s.x < 0f ? 1f : -1f;
            float wale = s.x + side * 0.1f * GoatScale;
            return k == 0 ? new Vector3(wale, YokeSpot.y + 0.08f, YokeSpot.z - 0.11f)
                          : new Vector3(wale, YokeSpot.y + 0.09f, YokeSpot.z);
        }

        /// <summary>
        /// Appends a closed box of six quads, length along 'along', width across it and thick along
        /// the straightened 'up'. c is the box centre, and seed picks the UV offset that varies the
        /// grain.
        /// </summary>
        static void Plank(MeshData m, int mat, Vector3 c, Vector3 along, Vector3 up,
            float length, float width, float thick, int seed)
        {
            // Local frame. u runs along the grain, v across it, o the thickness.
            along = along.normalized;
            // Removes the part of up that lies along the grain so the three axes are
            // perpendicular. up must therefore not be parallel to along, or the cross product
            // below has no length.
            up = (up - along * Vector3.Dot(up, along)).normalized;
            Vector3 across = Vector3.Cross(up, along);
            Vector3 u = along * length * 0.5f, v = across * width * 0.5f, o = up * thick * 0.5f;
            // The same seed always gives the same offset, so rebuilding a mesh reproduces its
            // look.
            Vector2 shift = new Vector2(Noise.Rand(seed, 71), Noise.Rand(seed, 72) * 3f);

            void Quad(Vector3 center, Vector3 u2, Vector3 v2, Vector3 outward)
            {
                // Records the index of the first vertex appended here, so the two triangles can
                // refer to the quad's four corners.
                int i = m.Vertices.Count;
                float a = u2.magnitude, b = v2.magnitude;
                m.Vertices.Add(center - u2 - v2);
                m.Vertices.Add(center + u2 - v2);
                m.Vertices.Add(center + u2 + v2);
                m.Vertices.Add(center - u2 + v2);
                m.Uvs.Add(shift + new Vector2(-a, -b) / WoodTile);
                m.Uvs.Add(shift + new Vector2( a, -b) / WoodTile);
                m.Uvs.Add(shift + new Vector2( a,  b) / WoodTile);
                m.Uvs.Add(shift + new Vector2(-a,  b) / WoodTile);
                // The outward vector goes with each triangle so the face can be oriented to it.
                m.TriFacingPublic(mat, i, i + 1, i + 2, outward);
                m.TriFacingPublic(mat, i, i + 2, i + 3, outward);
            }

            // Texture v follows the second half-axis argument, which is u on the two broad faces
            // and the two edge faces. OakGrain draws its lines along v, so the grain follows the
            // plank's length.
            Quad(c + o, v, u, up);
            Quad(c - o, v, u, -up);
            Quad(c + v, o, u, across);
            Quad(c - v, o, u, -across);
            // The end caps map width and thickness instead, so the grain shows end-on there.
            Quad(c + u, v, o, along);
            Quad(c - u, v, o, -along);
        }

        /// <summary>
        /// Builds a seat centred at c on the seat pan, with a raked backrest on the -facing side,
        /// padding and a fur fringe on the front edge. The depth d runs along z. Each plank
        /// consumes one seed value, and the fringe consumes n more.
        /// </summary>
        static void Seat(MeshData m, Vector3 c, float w, float d, float back, bool arms, float plush,
            ref int seed, float facing = 1f, bool withBase = true)
        {
            // facing -1 turns the seat around; withBase false leaves out the legs and boards under it.
            float side = w * 0.5f - 0.04f, along2 = d * 0.5f - 0.04f;
            Vector3 fwd = Vector3.forward * facing;
            // The backrest leans back by 0.14 rad; the sign of the z term follows facing, so a
            // reversed seat leans the other way.
            Vector3 pitch = new Vector3(0f, 1f, -Mathf.Tan(0.14f) * facing).normalized;
            if (withBase) SeatBase(m, c, w, d, ref seed);

            // A centre upright is added only when the seat has no arms.
            if (w > 0.06f && !arms)
                Plank(m, CWood, new Vector3(c.x, c.y, c.z - facing * along2) + pitch * back * 0.5f,
                    pitch, Vector3.right, back, 0.07f, 0.041f, seed++);
            // i = -1 and +1 put a backrest upright at each back corner. With arms, they also put a
            // post at each front corner and a rail along each side.
            for (int i = -1; i <= 1; i += 2)
            {
                Vector3 r = new Vector3(c.x + i * side, c.y, c.z - facing * along2);
                Plank(m, CWood, r + pitch * back * 0.5f, pitch, Vector3.right, back, 0.07f, 0.041f, seed++);
                if (arms)
                {
                    // Armrest post and rail.
                    Plank(m, CWood, new Vector3(c.x + i * side, c.y + 0.125f, c.z + facing * along2),
                        Vector3.up, Vector3.right, 0.25f, 0.065f, 0.065f, seed++);
                    // The rail sits 0.25 above the pan, on top of the 0.25-tall post centred at
                    // +0.125, and runs the full depth plus 0.02.
                    Plank(m, CWood, new Vector3(c.x + i * (side + 0.01f), c.y + 0.25f, c.z + facing * 0.01f),
                        Vector3.forward, Vector3.up, d + 0.02f, 0.08f, 0.04f, seed++);
                }
            }
            Plank(m, CWood, c, Vector3.right, Vector3.up, w, d, 0.05f, seed++);
            Vector3 baseFront = new Vector3(c.x, c.y, c.z - facing * along2);
            // The crest rail sits at 0.93 of the backrest height and the middle rail at 0.45, both
            // following the rake.
            Plank(m, CWood, baseFront + pitch * back * 0.93f, Vector3.right, pitch,
                w - 0.02f, 0.041f, 0.045f, seed++);
            Plank(m, CWood, baseFront + pitch * back * 0.45f, Vector3.right, pitch, w - 0.1f, 0.03f, 0.08f, seed++);

            // The stuffing: over the seat pan, and against the backrest.
            float padY = 0.05f * plush;
            m.Pillow(CPelt, new Vector3(c.x, c.y + 0.025f + padY, c.z + facing * 0.01f),
                new Vector3(w * 0.5f - 0.02f, padY, d * 0.5f - 0.015f), 0.35f, 0f,
                Mathf.Max(2, Mathf.RoundToInt(w * 3.5f)), 1, 0.012f, 1.4f, true);
            m.Pillow(CPelt, baseFront + pitch * back * 0.52f + fwd * 0.035f,
                new Vector3(w * 0.5f - 0.04f, back * 0.42f, 0.035f + 0.01f * plush), 0.4f, 0.14f * facing,
                0, 0, 0f, 3f, false);

            // The fur fringe hanging over the front edge.
            {
                // About 26 strands per unit of width: round(0.98 * 26) = 25 for the driver and
                // round(1.3 * 26) = 34 on the bench. The Lerp below divides by n - 1, so n must be
                // at least 2, which holds for widths of about 0.06 or more.
                int n = Mathf.RoundToInt(w * 26f);
                for (int i = 0; i < n; i++)
                {
                    float x = c.x + Mathf.Lerp(-w * 0.5f + 0.04f, w * 0.5f - 0.04f, (float)i / (n - 1));
                    Vector3 root = new Vector3(x, c.y + 0.025f + padY * 0.6f, c.z + facing * (d * 0.5f + 0.005f));
                    // Each strand draws its own seed + i, so strand lengths vary between 0.08 and
                    // 0.08 plus 0.03 times the random value.
                    float len = 0.08f + 0.03f * Noise.Rand(seed + i, 77);
                    m.Tube(CPelt, new[] { root, root + new Vector3(0f, -len * 0.5f, 0.012f * facing),
                        root + new Vector3(0.008f, -len, 0.008f * facing) }, new[] { 0.028f, 0.018f, 0.003f },
                        6, 1f, 3f, 0f, 0, true);
                }
                // Moves the shared seed past every strand's value, so the planks that follow do
                // not reuse them.
                seed += n;
            }
        }

        static void SeatBase(MeshData m, Vector3 c, float w, float d, ref int seed)
        {
            // Resting on the deck.
            float floor = 1.0175f;
            // The seat pan is 0.05 thick and centred on c.y, so cTop is its underside. The legs
            // fill the gap down to the deck: 1.375 - 1.0175 = 0.3575 for the driver and 1.515 -
            // 1.0175 = 0.4975 for the bench.
            float cTop = c.y - 0.025f, legH = cTop - floor;
            float inx = w * 0.5f - 0.03f, inz = d * 0.5f - 0.03f;

            // A core block inset 0.05 on each side, then a plinth board on the deck and a frame
            // board just under the pan.
            Plank(m, CWood, new Vector3(c.x, floor + legH * 0.5f, c.z), Vector3.right, Vector3.up,
                w - 0.1f, d - 0.1f, legH, seed++);
            Plank(m, CWood, new Vector3(c.x, floor + 0.035f, c.z), Vector3.right, Vector3.up, w - 0.01f, d - 0.01f, 0.07f, seed++);
            Plank(m, CWood, new Vector3(c.x, cTop - 0.03f, c.z), Vector3.right, Vector3.up, w - 0.04f, d - 0.04f, 0.06f, seed++);

            for (int i = -1; i <= 1; i += 2)
                for (int k = -1; k <= 1; k += 2)
                {
                    // The legs stand at the four corners, inset 0.03. Each gets two pegs at plus
                    // and minus 30% of its height, on its face pointing along k.
                    Vector3 lc = new Vector3(c.x + i * inx, floor + legH * 0.5f, c.z + k * inz);
                    Plank(m, CWood, lc, Vector3.up, Vector3.right, legH, 0.075f, 0.075f, seed++);
                    Peg(m, lc + new Vector3(0f, legH * 0.3f, k * 0.0375f), Vector3.forward * k);
                    Peg(m, lc + new Vector3(0f, -legH * 0.3f, k * 0.0375f), Vector3.forward * k);
                }
            // Crossbraces between the legs, along the width and then along the depth.
            for (int i = -1; i <= 1; i += 2)
            {
                // Each brace is an upright board, legH - 0.1 long, midway between the legs on that
                // face. Width boards appear only when w > 0.6, which both the driver (0.98) and
                // the bench (1.3) pass.
                if (w > 0.6f)
                    Plank(m, CWood, new Vector3(c.x, floor + legH * 0.5f, c.z + i * (d * 0.5f - 0.05f)),
                        Vector3.up, Vector3.forward, legH - 0.1f, 0.07f, 0.03f, seed++);
            }
            for (int i = -1; i <= 1; i += 2)
            {
                // Depth boards need d > 0.6: the driver's d of 0.5 gets none, while the bench's
                // base, 0.92 deep, gets both.
                if (d > 0.6f)
                    Plank(m, CWood, new Vector3(c.x + i * (w * 0.5f - 0.05f), floor + legH * 0.5f, c.z),
                        Vector3.up, Vector3.right, legH - 0.1f, 0.07f, 0.03f, seed++);
            }
        }

        // Carved pins.
        static void Peg(MeshData m, Vector3 at, Vector3 outward)
        {
            // The pin runs from 0.02 inside the surface to 0.012 outside, so the head stands just
            // proud of the wood.
            m.Tube(CPeg, new[] { at - outward * 0.02f, at + outward * 0.012f },
                new[] { 0.019f, 0.017f }, 8, 1f, 4f, 0f, 0, false);
        }

        public static MeshData BuildChariot()
        {
            var m = new MeshData { Subdivide = 2 };
            float span = 2.1f;
            // This one counter feeds every plank, including those built inside Seat and SeatBase
            // through ref, so every board gets a distinct grain offset.
            int seed = 0;

            // The two long beams under the floor.
            for (int side = -1; side <= 1; side += 2)
                Plank(m, CWood, new Vector3(side * 0.5f, 0.85f, 0.02f),
                    Vector3.forward, Vector3.up, span + 0.20f, 0.17f, 0.19f, seed++);

            // The axle beam and the axle.
            Plank(m, CWood, new Vector3(0f, WheelRadius, AxleZ), Vector3.right, Vector3.up,
                1.8f, 0.18f, 0.20f, seed++);
            // The iron axle runs from x = -1.1 to 1.1, through and past the 1.8-wide axle beam, at
            // the same height and z as the beam.
            m.Tube(CIron, new[] { new Vector3(-1.1f, WheelRadius, AxleZ), new Vector3(1.1f, WheelRadius, AxleZ) },
                new[] { 0.05f, 0.05f }, 12, 1f, 2f, 0f, 0, true);

            // The floor: six boards, pegged where they cross the beams.
            for (int t = 0; t < 6; t++)
            {
                // The six boards sit at x = -0.69, -0.414, -0.138, 0.138, 0.414 and 0.69, each
                // 0.255 wide.
                float pos = Mathf.Lerp(-span * 0.5f + 0.36f, span * 0.5f - 0.36f, t / 5f);
                Plank(m, CWood, new Vector3(pos, FloorY, 0f), Vector3.forward, Vector3.up, span,
                    0.34f - 0.085f, 0.075f, seed++);
                // A board is pegged only where it lies within 0.16 of a beam at x = ±0.5. Only the
                // boards at ±0.414 (0.086 away) pass; the ones at ±0.69 (0.19) and ±0.138 (0.362)
                // do not. Each pegged board gets three pegs along z.
                foreach (float z in new[] { 0.9f, 0.02f, -0.9f })
                    if (Mathf.Abs(Mathf.Abs(pos) - 0.5f) < 0.16f)
                        Peg(m, new Vector3(pos, FloorY + 0.075f / 2f, z), Vector3.up);
            }

            // The sides: posts, three rails, a top rail, a rune strip and iron straps on the end posts.
            float[] rails = { 1.11f, 1.29f, 1.47f };
            // The end posts stand at z = ±0.995, which is CartFront less half a post's width, with
            // one post in the middle.
            float[] posts = { span * 0.5f - 0.055f, 0f, -(span * 0.5f - 0.055f) };
            for (int i = -1; i <= 1; i += 2)
            {
                // The posts span y 0.93 to 1.61, and their outer faces sit at x = ±0.84 (SideX),
                // where the rail pegs go.
                float x = i * (SideX - 0.055f);
                foreach (float z in posts)
                {
                    Plank(m, CWood, new Vector3(x, 1.27f, z), Vector3.up, Vector3.right, 0.68f, 0.11f, 0.11f, seed++);
                    foreach (float y in rails)
                        Peg(m, new Vector3(x + i * 0.055f, y, z), Vector3.right * i);
                }
                // The rails run along the inner faces of the posts, at x = ±0.695.
                foreach (float y in rails)
                    Plank(m, CWood, new Vector3(i * 0.695f, y, 0f), Vector3.forward, Vector3.right,
                        span - 0.02f, 0.17f, 0.065f, seed++);
                Plank(m, CWood, new Vector3(x, 1.64f, 0f), Vector3.forward, Vector3.up, span + 0.06f, 0.13f, 0.08f, seed++);
                foreach (float z in posts)
                    Peg(m, new Vector3(x, 1.68f, z), Vector3.up);
                // The rune strip is six cells long (0.9) and lies on the inside face of the middle
                // rail. Its direction is flipped per side so the glyphs read the same way from
                // inside the cart.
                Runes(m, new Vector3(i * 0.661f, rails[1], 0.12f), Vector3.forward * -i, Vector3.right * -i, 6);
                foreach (float z in new[] { posts[0], posts[2] })
                {
                    // An iron strap runs down the outer face of each end post, with four nails
                    // spaced 0.16 apart from y = 1.03.
                    m.Box(CIron, new Vector3(x + i * 0.058f, 1.27f, z), Vector3.right, Vector3.up,
                        new Vector3(0.008f, 0.6f, 0.07f), 2f);
                    for (int k = 0; k < 4; k++)
                        m.Lump(CIron, new Vector3(x + i * 0.064f, 1.03f + k * 0.16f, z),
                            new Vector3(0.012f, 0.012f, 0.012f), 0f, 0, 4, 6);
                }
            }

            // The driver's seat faces forward, has arms, and has its own base.
            Seat(m, new Vector3(0f, FloorY + SeatBoardY, DriverSeatZ), DriverSeatWidth, 0.5f, 0.66f, true, 1.4f, ref seed);

            // The driver's footboards.
            for (int i = -1; i <= 1; i += 2)
            {
                // The footboards overhang the front at z = 1.22, beyond CartFront. Each is carried
                // on two iron straps running from z = 0.95 to 1.25.
                Vector3 at = new Vector3(i * 0.3f, 0.95f, 1.22f);
                Plank(m, CWood, at, Vector3.right, Vector3.up, 0.32f, 0.32f, 0.04f, seed++);
                for (int k = -1; k <= 1; k += 2)
                {
                    Vector3 o2 = new Vector3(i * 0.3f + k * 0.12f, 0.92f, 1.1f);
                    m.Box(CIron, o2, Vector3.right, Vector3.up, new Vector3(0.025f, 0.02f, 0.3f), 2f);
                    m.Lump(CIron, new Vector3(o2.x, 0.975f, 1.32f),
                        new Vector3(0.012f, 0.012f, 0.012f), 0f, 0, 4, 6);
                }
            }

            // The passengers' bench: one base, two seats back to back.
            SeatBase(m, new Vector3(0f, FloorY + BenchBoardY, PassengerBackZ), PassengerSeatWidth, PassengerDepth * 2f, ref seed);
            for (int i = 0; i < Passengers; i++)
                Seat(m, new Vector3(0f, FloorY + BenchBoardY, PassengerZ(i)), PassengerSeatWidth, PassengerDepth, 0.5f, false, 1f,
                    ref seed, PassengerFacing(i), false);

            // The rear step.
            Plank(m, CWood, new Vector3(0f, 0.95f, -1.22f), Vector3.right, Vector3.up, 0.66f, 0.32f, 0.04f, seed++);
            for (int i = -1; i <= 1; i += 2)
            {
                Vector3 at = new Vector3(i * 0.24f, 0.92f, -1.1f);
                m.Box(CIron, at, Vector3.right, Vector3.up, new Vector3(0.025f, 0.02f, 0.3f), 2f);
                m.Lump(CIron, new Vector3(at.x, 0.975f, -1.32f), new Vector3(0.012f, 0.012f, 0.012f), 0f, 0, 4, 6);
            }

            // The draw pole out to the yoke, with three iron bands.
            {
                // The pole runs from under the front of the floor to just past YokeSpot, and is
                // 0.1 longer than that distance. It is banded at 1/4, 1/2 and 3/4 of its length.
                Vector3 a = new Vector3(0f, 0.85f, 0.75f),
                        b = YokeSpot + Vector3.forward * 0.1f;
                Plank(m, CWood, (a + b) * 0.5f, b - a, Vector3.up, (b - a).magnitude + 0.1f, 0.13f, 0.13f, seed++);
                for (int k = 1; k <= 3; k++)
                    m.Torus(CIron, Vector3.Lerp(a, b, k / 4f), (b - a).normalized,
                        0.098f, 0.014f, 4, 4);
            }

            return m;
        }

        public static MeshData BuildYoke()
        {
            var m = new MeshData { Subdivide = 2 };

            // The yoke beam, and a collar around each goat's neck.
            Plank(m, CWood, YokeSpot, Vector3.right, Vector3.up, 2.1f, 0.13f, 0.12f, 40);
            Peg(m, YokeSpot + new Vector3(0f, 0.06f, 0.1f), Vector3.up);
            foreach (Vector3 spot in GoatSpots)
            {
                // Converts a goat-relative height and forward offset, scaled by GoatScale, into
                // world space around this goat's spot.
                Vector3 Goat(float y, float z) { return new Vector3(spot.x, y * GoatScale, spot.z + z * GoatScale); }
                Vector3 beam = Goat(1.48f, 0.66f), hoof = Goat(0.86f, 0.88f);
                // The collar is an ellipse: half-width 0.22 * 1.3 = 0.286 along x, and half of the
                // beam-to-hoof line in the other direction.
                Vector3 mid = (beam + hoof) * 0.5f, axis = (beam - hoof) * 0.5f;
                var ring = new Vector3[33];
                var girth = new float[33];
                // k runs 0 to 32 over a full turn, so the first and last points coincide and the
                // tube closes into a loop.
                for (int k = 0; k <= 32; k++)
                {
                    float th = k * Mathf.PI * 2f / 32f;
                    ring[k] = mid + Vector3.right * Mathf.Cos(th) * 0.22f * GoatScale + axis * Mathf.Sin(th);
                    girth[k] = 0.026f;
                }
                m.Tube(CIron, ring, girth, 6, 1f, 2f, 0f, 0, false);
            }
            // One rein ring per goat.
            for (int i = 0; i < GoatSpots.Length; i++)
                m.Torus(CIron, ReinYoke(i, 1), Vector3.forward, 0.035f, 0.009f, 12, 4);

            return m;
        }

        // A strip of rune cells along a rail, painted from the rune board.
        static void Runes(MeshData m, Vector3 c, Vector3 along, Vector3 outward, int count)
        {
            along = along.normalized;
            float half = count * RuneCell * 0.5f;
            int i = m.Vertices.Count;
            Vector3 u = along * half, v = Vector3.up * RuneStrip * 0.5f;
            m.Vertices.Add(c - u - v);
            m.Vertices.Add(c + u - v);
            m.Vertices.Add(c + u + v);
            m.Vertices.Add(c - u + v);
            m.Uvs.Add(new Vector2(0f, 0f));
            m.Uvs.Add(new Vector2(count * RuneCell * 2f, 0f));
            m.Uvs.Add(new Vector2(count * RuneCell * 2f, RuneStrip * 2f));
            m.Uvs.Add(new Vector2(0f, RuneStrip * 2f));
            m.TriFacingPublic(CRunes, i, i + 1, i + 2, outward);
            m.TriFacingPublic(CRunes, i, i + 2, i + 3, outward);
        }

        // ===== The wheel: felloes, iron tyre and nails, hub with iron rings, linchpin and spokes.
        public static MeshData Wheel()
        {
            var m = new MeshData { BarkTile = 0.5f, BarkSlot = -2 };
            float r = WheelRadius;

            // Each of the six felloes covers 0.985 of a sixth of the circle, leaving a small gap
            // at each joint. It sits at radius 0.8 - 0.085 = 0.715, in the y-z plane, so the wheel
            // turns about x.
            for (int r6 = 0; r6 < 6; r6++)
            {
                var rim = new List<Vector3>();
                for (int i = 0; i <= 8; i++)
                {
                    float th = (r6 + i / 8f * 0.985f) / 6f * Mathf.PI * 2f;
                    rim.Add(new Vector3(0f, Mathf.Cos(th), Mathf.Sin(th)) * ((r - 0.085f)));
                }
                m.Sweep(CWood, rim.ToArray(), RectProfile(0.13f, 0.13f, 0.015f), Fill(rim.Count, 1f),
                    Vector3.right, 1f, false);
                float at = (r6 + 0.5f) / 6f * Mathf.PI * 2f;
                // A pin goes in the middle of each felloe on its +x face; 0.066 is about half the
                // felloe's 0.13 thickness.
                Peg(m, new Vector3(0.066f, Mathf.Cos(at) * (r - 0.085f), Mathf.Sin(at) * (r - 0.085f)),
                    Vector3.right);
            }

            // The iron tyre.
            var limb = new List<Vector3>();
            for (int i = 0; i < 48; i++)
            {
                float th = i / 48f * Mathf.PI * 2f;
                limb.Add(new Vector3(0f, Mathf.Cos(th), Mathf.Sin(th)) * (r - 0.012f));
            }
            // The tyre is a closed loop of 48 points at radius 0.788, wrapped over the felloes.
            m.Sweep(CIron, limb.ToArray(), RectProfile(0.14f, 0.026f, 0.004f), Fill(limb.Count, 1f), Vector3.right, 2f, true);

            for (int s = 0; s < 12; s++)
            {
                // The nails are offset half a step, at (s + 0.5) / 12 of a turn.
                float th = (s + 0.5f) / 12 * Mathf.PI * 2f;
                m.Lump(CIron, new Vector3(0.05f, Mathf.Cos(th) * r, Mathf.Sin(th) * r),
                    new Vector3(0.011f, 0.011f, 0.011f), 0f, 0, 3, 5);
            }

            // The hub and its iron rings on both faces.
            m.Tube(CWood, new[] { new Vector3(-0.2f, 0f, 0f), new Vector3(-0.1f, 0f, 0f), new Vector3(0f, 0f, 0f),
                    new Vector3(0.1f, 0f, 0f), new Vector3(0.2f, 0f, 0f) },
                new[] { 0.11f, 0.15f, 0.17f, 0.15f, 0.11f }, 16, 1f, 2f, 0f, 0, true);
            for (int p = -1; p <= 1; p += 2)
            {
                // RingRunes (24) is used here as the segment count of the inner rings.
                m.Torus(CIron, Vector3.right * p * 0.12f, Vector3.right, 0.148f, 0.016f, RingRunes, 6);
                m.Torus(CIron, Vector3.right * p * 0.19f, Vector3.right, 0.11f, 0.014f, 20, 6);
            }

            // The linchpin is a vertical iron rod through the hub end at x = 0.22.
            m.Tube(CIron, new[] { new Vector3(0.22f, 0.13f, 0f), new Vector3(0.22f, -0.13f, 0f) },
                new[] { 0.016f, 0.016f }, 6, 1f, 2f, 0f, 0, true);

            for (int i = 0; i < 8; i++)
            {
                float th = i / 8f * Mathf.PI * 2f;
                var n = new Vector3(0f, Mathf.Cos(th), Mathf.Sin(th));
                // Each spoke is centred at r / 2 = 0.4 along its direction and is 0.55 long, so it
                // spans 0.125 to 0.675, from inside the hub out into the felloes.
                Plank(m, CWood, n * (r * 0.5f), n, Vector3.right, r - 0.25f, 0.075f, 0.06f, 100 + i);
            }
            return m;
        }

        // ===== Wood.
        static float OakGrain(float u, float v)    // 0..1
        {
            // Sine stripes across u, bent by fbm noise, make grain lines along v. Taking the
            // absolute value and then the square root widens the bright parts, keeping the result
            // in 0 to 1.
            return Mathf.Pow(Mathf.Abs(Mathf.Sin((u * 13f + Noise.Fbm(u * 2.5f, v * 0.3f, 4) * 3f) * Mathf.PI)), 0.5f);
        }

        static Color Oak(float u, float v)
        {
            float grain = OakGrain(u, v);
            float suet = Noise.Fbm(u * 6f, v * 1.2f, 4), cont = Noise.Fbm(u * 1.3f + 7f, v * 0.5f, 4);
            Color col = Color.Lerp(new Color(0.20f, 0.13f, 0.075f), new Color(0.4f, 0.27f, 0.16f),
                cont * 0.6f + suet * 0.4f);
            // The grain scales brightness between 0.84 and 1.04.
            col *= 0.84f + 0.20f * grain;
            float knot = Noise.Value(u * 90f, v * 9f, 3f);                 // occasional knots
            // A knot is blended in above 0.86; for example, a value of 0.96 gives a blend of 0.3.
            if (knot > 0.86f) col = Color.Lerp(col, new Color(0.50f, 0.38f, 0.26f), (knot - 0.86f) * 3f);
            col.a = 1f;
            return col;
        }

        // ===== The rune board.
        static float RuneCut(float u, float v)     // distance to the nearest stroke, or 9 off the strip
        {
            float u2 = u * 0.5f;
            float v2 = v * 0.5f;
            // u2 and v2 are back in world units. cell is the rune's index along the strip, and pos
            // is the position within that cell.
            int cell = Mathf.FloorToInt(u2 / RuneCell);
            float pos = (u2 - cell * RuneCell) / RuneCell;                                 // 0..1 along the cell
            // The glyph band is 0.1 tall and starts at RuneStrip / 2 - 0.05 = 0.015, so w goes
            // from 0 at v2 = 0.015 to 1 at v2 = 0.115.
            float w = (v2 - (RuneStrip * 0.5f - 0.05f)) / 0.1f;
            if (w < -0.05f || w > 1.05f) return 9f;
            // Picks the stroke set for this cell by (cell * 5 + 3) modulo the table length. The
            // second modulo keeps the index non-negative when cell is negative.
            float[] str = RuneStrokes[((cell * 5 + 3) % RuneStrokes.Length + RuneStrokes.Length) % RuneStrokes.Length];
            float d = 9f;
            // Widens x by 1.5 around the cell centre, so glyph x of 0 to 1 occupies the middle
            // two-thirds of the cell.
            Vector2 p = new Vector2((pos - 0.5f) * 1.5f + 0.5f, w);
            // Each stroke is four floats (ax, ay, bx, by); a trailing group shorter than four is
            // skipped. The result is the distance to the nearest segment, and the Max guards
            // against a zero-length stroke.
            for (int i = 0; i + 3 < str.Length; i += 4)
            {
                Vector2 a = new Vector2(str[i], str[i + 1]), b = new Vector2(str[i + 2], str[i + 3]);
                float t = Mathf.Clamp01(Vector2.Dot(p - a, b - a) / Mathf.Max(1e-5f, (b - a).sqrMagnitude));
                d = Mathf.Min(d, (p - (a + (b - a) * t)).magnitude);
            }
            return d;
        }

        static Color RuneBoard(float u, float v)
        {
            // u and v are swapped in the call to Oak so the grain lines run along the strip.
            Color col = Oak(v * 0.5f + 0.3f, u * 0.5f);
            float d = RuneCut(u, v);
            // The thresholds are in glyph units, where a cell is 1 wide.
            if (d < 0.06f) col *= 0.32f;                                   // the gouge: darker than the board around it
            else if (d < 0.085f) col *= 1.25f;                             // and the light catching its shoulder
            col.a = 1f;
            return col;
        }

        // ===== Iron.
        static Color ChariotIron(float u, float v)
        {
            float scratch = Noise.Fbm(u * 10f, v * 10f, 4);
            float fleck = Noise.Value(u * 40f, v * 40f, 6f);
            // Scratches and flecks vary the grey between 0.20 and 0.32, with a slight blue tint
            // from the channel multipliers.
            float grey = Mathf.Lerp(0.20f, 0.32f, scratch * 0.7f + fleck * 0.3f);
            var iron = new Color(grey, grey * 1.02f, grey * 1.06f, 1f);
            if (Noise.Fbm(u * 6f + 30f, v * 6f, 4) > 0.66f) iron = Color.Lerp(iron, new Color(0.36f, 0.20f, 0.1f), 0.5f); // a rust patch
            return iron;
        }

        // ===== Stone.
        static float StoneGrain(float u, float v, int salt)   // 0..1
        {
            // salt shifts the noise so different stones get different grain.
            return Noise.Fbm(u * 9f + salt * 2.3f, v * 9f, 4) * 0.6f + Noise.Value(u * 60f, v * 60f, 3f + salt) * 0.4f;
        }

        static Color CutStone(Color low, Color high, float u, float v, int salt)
        {
            float band = Noise.Fbm(u * 1.2f + salt * 3.1f, v * 1.2f, 4);     // a long sweep, like the bed it was quarried from
            float grain = StoneGrain(u, v, salt);
            float tool = Mathf.Sin((v * 5f + Noise.Fbm(u * 2f, v * 2f + salt, 4) * 1.5f) * Mathf.PI) * 0.5f + 0.5f;
            // The weights 0.45, 0.4 and 0.15 sum to 1, blending the wide band, the grain and the
            // tool marks between the low and high colours.
            Color col = Color.Lerp(low, high, band * 0.45f + grain * 0.4f + tool * 0.15f);
            float fleck = Noise.Value(u * 130f, v * 130f, 7f + salt); // mica and quartz
            // The highest flecks brighten by 1.25 and the lowest darken by 0.75, leaving the
            // middle range unchanged.
            if (fleck > 0.9f) col *= 1.25f;
            else if (fleck < 0.07f) col *= 0.75f;
            col.a = 1f;
            return col;
        }
    }
}
