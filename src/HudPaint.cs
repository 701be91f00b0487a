/*
 * Builds HUD artwork entirely in code. Each picture is a list of signed-distance shapes recorded
 * through a Pen, which keeps a pushable origin, scale and rotation, and is then sampled per pixel
 * into a Bitmap of straight RGBA floats. Field merges the list in order, adding ordinary shapes as
 * a union and subtracting Cut shapes from whatever came before them. Each renderer (RenderGlyph,
 * RenderMouse, RenderMote, SlotFrame, Frame and the plain Disc, Ring, Glow and Panel helpers)
 * turns that distance into coverage, rim alpha and lighting. Pack then places the finished bitmaps
 * on shelves in one atlas and records each one's rectangle by key.
 */
using System;
using System.Collections.Generic;

namespace LoreAccurateDemigods
{
    internal static class HudPaint
    {
        /// <summary>
        /// Holds a W by H image as four floats per pixel, RGB then alpha, in row-major order, so
        /// pixel (x, y) starts at index (y*W + x)*4. Every renderer here writes a grey or tinted
        /// colour with alpha kept separate, not premultiplied.
        /// </summary>
        internal sealed class Bitmap
        {
            public readonly int W;
            public readonly int H;
            public readonly float[] Px;

            public Bitmap(int w, int h)
            {
                W = w;
                H = h;
                // The array starts zero-filled, so a pixel that is never written stays fully
                // transparent black.
                Px = new float[w * h * 4];
            }
        }

        /// <summary>
        /// Names every drawable picture. Glyph has a case for each value, and RenderGlyph sends the
        /// three Mouse values to RenderMouse instead.
        /// </summary>
        internal enum G
        {
            Njord, Tentacle, TentacleSlam, TentacleSweep, FrostArms, Guard, Swing, Bubble, BubbleStab,
            BubbleSlam, BubbleGrab, Exit, Cane, PartSea, Storm, Snowflake, FrostSphere, BreakSpheres,
            Wave, Ray, RayLeap, Dive, Speed, Eye, Serpent,
            Thor, ThorCharged, Throw, Flight, SkyBeam, Pin, MightyThrow, GroundSlam, SkyLeap,
            Uppercut, Fists, TearTree, Log, LogSlam, LogHurl, Mark, Hug, Chariot, Climb, Dash, Land, Kvasir, Volley,
            Ghost, Possess, Disguise, SkyArrow, Pounce, Book, Rune, BookBeam, Orb, Hive, Bees, Dagger,
            EarthBall, Gator, Bite, Lunge, Brokkr, MouseL, MouseR, MouseM, Shield, Hold, Jump, Jump2,
            Crouch, Run, Move, Drop, Cloud, Bow, Knife, NoShield, Fehu, MoteBubble, MoteLeaf,
            T1, T2, T3, Swarm, Leaf, Gilt, Star
        }

        /// <summary>
        /// Base of every primitive. D returns a signed distance in the unit square the renderers
        /// sample: negative inside, zero on the boundary, positive outside. Cut marks the shape as
        /// a hole that Field subtracts from whatever was accumulated before it.
        /// </summary>
        internal abstract class Shape
        {
            /// <summary>
            /// Set by Pen.Add from its one-shot flag. Field reads it to choose subtraction over
            /// union.
            /// </summary>
            public bool Cut;
            public abstract float D(float x, float y);
        }

        /// <summary>
        /// A capsule from A to B whose radius runs linearly from R0 at A to R1 at B, giving tapered
        /// strokes.
        /// </summary>
        private sealed class Seg : Shape
        {
            public float Ax, Ay, Bx, By, R0, R1;

            public override float D(float x, float y)
            {
                float px = x - Ax, py = y - Ay;
                float vx = Bx - Ax, vy = By - Ay;
                float len = vx * vx + vy * vy;
                // f is the point's projection onto AB as a fraction of its length, clamped to 0..1
                // so that points past an end measure to that end's cap. A zero-length segment
                // falls back to f = 0 and acts as a disc of radius R0. Example: A=(0,0), B=(1,0),
                // point (0.5,0.2) gives f=0.5, nearest point (0.5,0) and centre distance 0.2.
                float f = len > 1e-9f ? Clamp01((px * vx + py * vy) / len) : 0f;
                float cx = px - vx * f, cy = py - vy * f;
                // Subtracting the radius interpolated at the same f makes the thickness follow the
                // taper. With R0=0.05, R1=0.01 and f=0.5, the local radius is 0.03.
                return (float)Math.Sqrt(cx * cx + cy * cy) - (R0 + (R1 - R0) * f);
            }
        }

        /// <summary>
        /// A circle of radius R around (X, Y): the distance to the centre minus R.
        /// </summary>
        private sealed class DiscS : Shape
        {
            public float X, Y, R;

            public override float D(float x, float y)
            {
                float dx = x - X, dy = y - Y;
                return (float)Math.Sqrt(dx * dx + dy * dy) - R;
            }
        }

        /// <summary>
        /// A stroke of width W along a circle of radius R, starting at angle A0 and sweeping Span
        /// degrees in the direction of increasing atan2 angle.
        /// </summary>
        private sealed class ArcS : Shape
        {
            public float X, Y, R, A0, Span, W;

            public override float D(float x, float y)
            {
                float dx = x - X, dy = y - Y;
                // da is the point's angle measured from A0, folded into 0..360. C#'s % keeps the
                // sign of the dividend, hence the correction below. Example: with A0=200 and a
                // point at -170 degrees, -370 % 360 = -10, which becomes 350.
                float da = ((float)(Math.Atan2(dy, dx) * 180.0 / Math.PI) - A0) % 360f;
                if (da < 0f) da += 360f;
                // Inside the swept sector the distance is the radial gap to the circle minus half
                // the width. Because da is always below 360, a Span of 360 always takes this
                // branch and gives a closed ring.
                if (da <= Span) return Math.Abs((float)Math.Sqrt(dx * dx + dy * dy) - R) - W * 0.5f;
                // Outside the sector the stroke ends in round caps: the distance is taken to the
                // nearer endpoint on the centre line. A negative Span never passes the test above,
                // so it leaves only these two caps.
                float e1 = Distance(x, y, X + R * Cos(A0), Y + R * Sin(A0));
                float e2 = Distance(x, y, X + R * Cos(A0 + Span), Y + R * Sin(A0 + Span));
                return Math.Min(e1, e2) - W * 0.5f;
            }
        }

        /// <summary>
        /// A rounded rectangle centred on (X, Y) with half-extents Hx and Hy, rotated by the unit
        /// vector (C, S). C defaults to 1, so an unrotated box needs no S. Round pulls the corners
        /// in and adds them back as arcs, so the outer extent stays Hx by Hy.
        /// </summary>
        private sealed class BoxS : Shape
        {
            public float X, Y, Hx, Hy, Round, S;
            public float C = 1f;

            public override float D(float x, float y)
            {
                float dx = x - X, dy = y - Y;
                // The offset is rotated into the box's own axes and folded into one quadrant by
                // Abs, so one corner's formula covers all four.
                float lx = Math.Abs(dx * C + dy * S);
                float ly = Math.Abs(-dx * S + dy * C);
                float qx = lx - Hx + Round, qy = ly - Hy + Round;
                float ox = Math.Max(qx, 0f), oy = Math.Max(qy, 0f);
                // Outside, the distance is the length of the positive part of q; inside, it is the
                // larger of qx and qy. Example: Hx=Hy=0.3, Round=0.1, point 0.5 right of centre
                // gives q=(0.3,-0.2) and a distance of 0.3-0.1=0.2, which is its gap to the right
                // edge.
                return (float)Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0f) - Round;
            }
        }

        /// <summary>
        /// A filled triangle ABC. Either winding works, because the sign s of an edge cross product
        /// normalises the inside test.
        /// </summary>
        private sealed class TriS : Shape
        {
            public float Ax, Ay, Bx, By, Cx, Cy;

            public override float D(float x, float y)
            {
                float e0x = Bx - Ax, e0y = By - Ay, e1x = Cx - Bx, e1y = Cy - By, e2x = Ax - Cx, e2y = Ay - Cy;
                float v0x = x - Ax, v0y = y - Ay, v1x = x - Bx, v1y = y - By, v2x = x - Cx, v2y = y - Cy;
                // t0..t2 project the point onto each edge and are clamped so the nearest point
                // stays on that edge segment.
                float t0 = Clamp01((v0x * e0x + v0y * e0y) / (e0x * e0x + e0y * e0y));
                float t1 = Clamp01((v1x * e1x + v1y * e1y) / (e1x * e1x + e1y * e1y));
                float t2 = Clamp01((v2x * e2x + v2y * e2y) / (e2x * e2x + e2y * e2y));
                float d0x = v0x - e0x * t0, d0y = v0y - e0y * t0;
                float d1x = v1x - e1x * t1, d1y = v1y - e1y * t1;
                float d2x = v2x - e2x * t2, d2y = v2y - e2y * t2;
                float s = Math.Sign(e0x * e2y - e0y * e2x);
                // d is the smallest squared distance to any edge. The square root is taken only
                // once, at the end.
                float d = Math.Min(Math.Min(d0x * d0x + d0y * d0y, d1x * d1x + d1y * d1y), d2x * d2x + d2y * d2y);
                float c0 = s * (v0x * e0y - v0y * e0x);
                float c1 = s * (v1x * e1y - v1y * e1x);
                float c2 = s * (v2x * e2y - v2y * e2x);
                // After scaling by s, each c is positive when the point is on the inner side of
                // its edge. The smallest of them is therefore positive only for points inside all
                // three edges.
                float cross = Math.Min(Math.Min(c0, c1), c2);
                // The sign of cross turns the unsigned edge distance into a signed one: negative
                // inside, positive outside.
                return -(float)Math.Sqrt(d) * Math.Sign(cross);
            }
        }

        /// <summary>
        /// An ellipse with radii Rx and Ry rotated by (C, S). It uses a first-order estimate: the
        /// implicit value k-1 is scaled by k over its gradient length. This is exact on the
        /// boundary, where k is 1, and approximate away from it.
        /// </summary>
        private sealed class EllS : Shape
        {
            public float X, Y, Rx, Ry, S;
            public float C = 1f;

            public override float D(float x, float y)
            {
                float dx = x - X, dy = y - Y;
                float lx = dx * C + dy * S, ly = -dx * S + dy * C;
                float k = (float)Math.Sqrt(lx * lx / (Rx * Rx) + ly * ly / (Ry * Ry));
                float gx = (float)Math.Sqrt(lx * lx / (Rx * Rx * Rx * Rx) + ly * ly / (Ry * Ry * Ry * Ry));
                // At the centre the gradient vanishes, so the negated smaller radius is returned
                // as the depth there. The !(>) form also catches a NaN gradient.
                if (!(gx > 1e-6f)) return -Math.Min(Rx, Ry);
                return k * (k - 1f) / gx;
            }
        }

        /// <summary>
        /// Records shapes in draw order while keeping a local frame. Input coordinates are taken
        /// relative to (0.5, 0.5), scaled and rotated, then placed at the origin (ox, oy). Push
        /// nests a new frame inside the current one and Pop restores it, so composite pictures such
        /// as Hammer or Fist can be drawn in their own unit square and placed anywhere. Every
        /// drawing call returns the Pen so calls can be chained.
        /// </summary>
        internal sealed class Pen
        {
            /// <summary>
            /// Current frame: local (0.5, 0.5) lands at (ox, oy). scale and rot (in degrees)
            /// accumulate over nested Push calls, and cos and sin are cached from rot.
            /// </summary>
            private float ox = 0.5f;
            private float oy = 0.5f;
            private float scale = 1f;
            private float rot;
            private float cos = 1f;
            private float sin;
            /// <summary>
            /// Each Push saves ox, oy, scale and rot, so every Pop must match a Push. Popping an
            /// empty Stack throws.
            /// </summary>
            private readonly Stack<float[]> saved = new Stack<float[]>();

            /// <summary>
            /// The finished shape list, in the order Field must combine it, since Cut shapes only
            /// remove what was added before them.
            /// </summary>
            internal readonly List<Shape> Shapes = new List<Shape>();

            /// <summary>
            /// Maps a point from the current local frame to the outer unit square. Example: with
            /// ox=oy=0.3, scale 0.55 and no rotation, local (0.06, 0.72) maps to 0.3 +
            /// (0.06-0.5)*0.55 = 0.058 and 0.3 + 0.22*0.55 = 0.421.
            /// </summary>
            private void Map(float x, float y, out float mx, out float my)
            {
                float dx = (x - 0.5f) * scale, dy = (y - 0.5f) * scale;
                mx = ox + dx * cos - dy * sin;
                my = oy + dx * sin + dy * cos;
            }

            /// <summary>
            /// The new origin is the given point mapped through the current frame, so nesting
            /// composes: a Push inside a Push is placed by the outer frame's position, scale and
            /// rotation. angle adds to the running rotation in degrees, and s multiplies the
            /// running scale.
            /// </summary>
            public Pen Push(float x, float y, float angle = 0f, float s = 1f)
            {
                // The frame is saved before anything changes, so Pop returns exactly to it.
                saved.Push(new[] { ox, oy, scale, rot });
                float px, py;
                Map(x, y, out px, out py);
                ox = px;
                oy = py;
                scale *= s;
                rot += angle;
                cos = Cos(rot);
                sin = Sin(rot);
                return this;
            }

            public Pen Pop()
            {
                float[] v = saved.Pop();
                ox = v[0];
                oy = v[1];
                scale = v[2];
                rot = v[3];
                // cos and sin are recomputed from the restored angle rather than saved with it.
                cos = Cos(rot);
                sin = Sin(rot);
                return this;
            }

            /// <summary>
            /// A one-shot flag. Cut() arms it and the next Add consumes it, so only the very next
            /// primitive becomes a hole.
            /// </summary>
            private bool cut;

            public Pen Cut()
            {
                cut = true;
                return this;
            }

            /// <summary>
            /// Clears the flag right after copying it. This is why the helpers that emit several
            /// primitives (Poly, Curve, Quad) re-arm it for each piece, so the whole figure cuts.
            /// </summary>
            private Pen Add(Shape shape)
            {
                shape.Cut = cut;
                cut = false;
                Shapes.Add(shape);
                return this;
            }

            /// <summary>
            /// Maps both ends and halves the widths w and w2 into radii. A w2 below zero, the
            /// default, means the same width at both ends. Widths follow the frame's scale;
            /// rotation does not change them.
            /// </summary>
            public Pen Line(float ax, float ay, float bx, float by, float w, float w2 = -1f)
            {
                float mx, my, nx, ny;
                Map(ax, ay, out mx, out my);
                Map(bx, by, out nx, out ny);
                return Add(new Seg { Ax = mx, Ay = my, Bx = nx, By = ny, R0 = w * 0.5f * scale, R1 = (w2 < 0f ? w : w2) * 0.5f * scale });
            }

            /// <summary>
            /// Draws an open polyline through the x,y pairs in xy, one Line per consecutive pair.
            /// The cut state present at the call applies to every segment. Fewer than two points
            /// draws nothing, and an odd trailing value is ignored.
            /// </summary>
            public Pen Poly(float w, params float[] xy)
            {
                bool c = cut;
                for (int i = 0; i + 3 < xy.Length; i += 2)
                {
                    cut = c;
                    Line(xy[i], xy[i + 1], xy[i + 2], xy[i + 3], w);
                }
                return this;
            }

            /// <summary>
            /// Samples the path (fx(t), fy(t)) at steps+1 evenly spaced t from 0 to 1 and joins
            /// neighbours with tapered Lines. Width runs linearly from w0 to w1 over the whole
            /// curve. Example: steps 2, w0 0.1, w1 0.05 gives segments of 0.1 to 0.075 and 0.075 to
            /// 0.05. The Sin and Cos inside the glyph lambdas take degrees.
            /// </summary>
            public Pen Curve(Func<float, float> fx, Func<float, float> fy, int steps, float w0, float w1)
            {
                bool c = cut;
                float px = fx(0f), py = fy(0f);
                for (int i = 1; i <= steps; i++)
                {
                    float t0 = (i - 1f) / steps, t1 = i / (float)steps;
                    float nx = fx(t1), ny = fy(t1);
                    cut = c;
                    Line(px, py, nx, ny, w0 + (w1 - w0) * t0, w0 + (w1 - w0) * t1);
                    px = nx;
                    py = ny;
                }
                return this;
            }

            public Pen Disc(float x, float y, float r)
            {
                float mx, my;
                Map(x, y, out mx, out my);
                // The radius follows the frame's scale; rotation leaves a disc unchanged.
                return Add(new DiscS { X = mx, Y = my, R = r * scale });
            }

            public Pen Ring(float x, float y, float r, float w)
            {
                // A full 360-degree arc, which ArcS treats as a closed band of width w.
                return Arc(x, y, r, 0f, 360f, w);
            }

            /// <summary>
            /// Angles run in degrees from a0 to a1 and are shifted by the frame rotation. The span
            /// is capped at 360 and measured upward from a0. Example: TentacleSweep's 110 to 400
            /// gives a 290-degree stroke starting at 110.
            /// </summary>
            public Pen Arc(float x, float y, float r, float a0, float a1, float w)
            {
                float mx, my;
                Map(x, y, out mx, out my);
                return Add(new ArcS { X = mx, Y = my, R = r * scale, A0 = a0 + rot, Span = Math.Min(360f, a1 - a0), W = w * scale });
            }

            /// <summary>
            /// angle adds the box's own rotation on top of the frame's. round is the corner radius
            /// and scales like the half-extents.
            /// </summary>
            public Pen Box(float x, float y, float hx, float hy, float round = 0f, float angle = 0f)
            {
                float mx, my;
                Map(x, y, out mx, out my);
                float a = angle + rot;
                return Add(new BoxS { X = mx, Y = my, Hx = hx * scale, Hy = hy * scale, Round = round * scale, C = Cos(a), S = Sin(a) });
            }

            public Pen Tri(float ax, float ay, float bx, float by, float cx, float cy)
            {
                float px, py, qx, qy, rx, ry;
                Map(ax, ay, out px, out py);
                Map(bx, by, out qx, out qy);
                Map(cx, cy, out rx, out ry);
                // All three corners are mapped, so triangles follow the frame's rotation and
                // scale.
                return Add(new TriS { Ax = px, Ay = py, Bx = qx, By = qy, Cx = rx, Cy = ry });
            }

            /// <summary>
            /// Splits the quadrilateral along the diagonal A to C into two triangles. The cut flag
            /// is re-armed so a cut quad removes both halves. The corners are taken in order around
            /// the outline.
            /// </summary>
            public Pen Quad(float ax, float ay, float bx, float by, float cx, float cy, float dx, float dy)
            {
                bool c = cut;
                Tri(ax, ay, bx, by, cx, cy);
                cut = c;
                return Tri(ax, ay, cx, cy, dx, dy);
            }

            /// <summary>
            /// As with Box, angle adds the ellipse's own rotation to the frame's, and both radii
            /// scale with the frame.
            /// </summary>
            public Pen Ell(float x, float y, float rx, float ry, float angle = 0f)
            {
                float mx, my;
                Map(x, y, out mx, out my);
                float a = angle + rot;
                return Add(new EllS { X = mx, Y = my, Rx = rx * scale, Ry = ry * scale, C = Cos(a), S = Sin(a) });
            }

            /// <summary>
            /// An arrowhead triangle with its tip at (x, y), pointing along angle in degrees. The
            /// base sits size back from the tip and is 1.2 times size wide. Example: angle 0 and
            /// size 0.2 at (0.94, 0.5) give base corners (0.74, 0.62) and (0.74, 0.38).
            /// </summary>
            public Pen Head(float x, float y, float angle, float size)
            {
                float bx = x - Cos(angle) * size, by = y - Sin(angle) * size;
                float nx = -Sin(angle) * size * 0.6f, ny = Cos(angle) * size * 0.6f;
                return Tri(x, y, bx + nx, by + ny, bx - nx, by - ny);
            }

            /// <summary>
            /// A V stroke with its point at (x, y), facing angle. Both arms run back by size and
            /// out sideways by size, so each arm is about 1.41 times size long. It is drawn through
            /// Poly, so a pending cut applies to both arms.
            /// </summary>
            public Pen Chevron(float x, float y, float size, float angle, float w)
            {
                float ax = x - Cos(angle) * size + Cos(angle + 90f) * size, ay = y - Sin(angle) * size + Sin(angle + 90f) * size;
                float cx = x - Cos(angle) * size - Cos(angle + 90f) * size, cy = y - Sin(angle) * size - Sin(angle + 90f) * size;
                return Poly(w, ax, ay, x, y, cx, cy);
            }

            /// <summary>
            /// Six spokes from 90 degrees in 60-degree steps. Each has two side branches starting
            /// at 58 percent of its length, angled 45 degrees either side, 32 percent of r long and
            /// 0.8 times the stroke width. A centre disc of radius 0.9w fills the hub.
            /// </summary>
            public Pen Snow(float x, float y, float r, float w)
            {
                for (int i = 0; i < 6; i++)
                {
                    float a = 90f + i * 60f;
                    float tx = x + Cos(a) * r, ty = y + Sin(a) * r;
                    Line(x, y, tx, ty, w);
                    float mx = x + Cos(a) * r * 0.58f, my = y + Sin(a) * r * 0.58f;
                    Line(mx, my, mx + Cos(a + 45f) * r * 0.32f, my + Sin(a + 45f) * r * 0.32f, w * 0.8f);
                    Line(mx, my, mx + Cos(a - 45f) * r * 0.32f, my + Sin(a - 45f) * r * 0.32f, w * 0.8f);
                }
                return Disc(x, y, w * 0.9f);
            }

            /// <summary>
            /// A lightning bolt made of two overlapping triangles in its own unit square, scaled by
            /// s about (x, y). Push and Pop leave the frame as it was.
            /// </summary>
            public Pen Bolt(float x, float y, float s)
            {
                Push(x, y, 0f, s);
                Tri(0.62f, 0.98f, 0.28f, 0.46f, 0.54f, 0.48f);
                Tri(0.46f, 0.54f, 0.72f, 0.52f, 0.38f, 0.02f);
                return Pop();
            }

            /// <summary>
            /// Head, wedge, handle and ring pommel drawn in a unit square and placed at (x, y) with
            /// rotation and scale. The two Cut calls come last and subtract from everything already
            /// in the Pen: a diamond out of the head and a groove line across it. Shapes added
            /// after this call are not affected by them.
            /// </summary>
            public Pen Hammer(float x, float y, float angle, float s)
            {
                Push(x, y, angle, s);
                Box(0.5f, 0.33f, 0.33f, 0.16f, 0.035f);
                Tri(0.1f, 0.15f, 0.9f, 0.15f, 0.5f, 0.4f);
                Box(0.5f, 0.64f, 0.08f, 0.17f, 0.03f);
                Ring(0.5f, 0.87f, 0.07f, 0.045f);
                Cut().Box(0.5f, 0.31f, 0.06f, 0.06f, 0f, 45f);
                Cut().Line(0.22f, 0.43f, 0.78f, 0.43f, 0.025f);
                return Pop();
            }

            /// <summary>
            /// A palm box plus four finger boxes. The first cut makes the crease between palm and
            /// fingers. The second clears a band across the palm, and the thinner Line after it
            /// refills the middle, leaving a thin gap that outlines the thumb. The order matters,
            /// since a line drawn before the cut would be erased.
            /// </summary>
            public Pen Fist(float x, float y, float angle, float s)
            {
                Push(x, y, angle, s);
                Box(0.5f, 0.4f, 0.26f, 0.22f, 0.09f);
                for (int i = 0; i < 4; i++)
                    Box(0.29f + i * 0.14f, 0.68f, 0.065f, 0.11f, 0.06f);
                Cut().Line(0.2f, 0.56f, 0.8f, 0.56f, 0.035f);
                Cut().Line(0.24f, 0.4f, 0.58f, 0.46f, 0.08f);
                Line(0.26f, 0.4f, 0.56f, 0.45f, 0.05f);
                return Pop();
            }

            /// <summary>
            /// A round end disc joined to a box body. Two cut discs notch the body's far edge at v
            /// 0.18, and three cut ellipses open the eyes and mouth.
            /// </summary>
            public Pen Ghost(float x, float y, float s)
            {
                Push(x, y, 0f, s);
                Disc(0.5f, 0.6f, 0.26f);
                Box(0.5f, 0.4f, 0.26f, 0.2f);
                Cut().Disc(0.33f, 0.18f, 0.08f);
                Cut().Disc(0.67f, 0.18f, 0.08f);
                Cut().Ell(0.41f, 0.62f, 0.055f, 0.075f);
                Cut().Ell(0.59f, 0.62f, 0.055f, 0.075f);
                Cut().Ell(0.5f, 0.44f, 0.04f, 0.055f);
                return Pop();
            }

            /// <summary>
            /// Two jaws hinge near local (0.18, 0.5). The jaw drawn at v 0.54 turns by +open
            /// degrees and the one at v 0.46 by -open, so open sets the gap. Each jaw sits in its
            /// own nested Push so its teeth turn with it. The hinge disc is added last to cover the
            /// joint.
            /// </summary>
            public Pen Jaws(float x, float y, float s, float open)
            {
                Push(x, y, 0f, s);
                Box(0.06f, 0.5f, 0.12f, 0.12f, 0.05f);
                Push(0.18f, 0.54f, open);
                Box(0.71f, 0.58f, 0.39f, 0.07f, 0.035f);
                Disc(0.42f, 0.68f, 0.085f);
                Disc(1.06f, 0.63f, 0.045f);
                Cut().Disc(0.42f, 0.7f, 0.03f);
                // Five teeth spaced 0.11 apart on the first jaw point toward the other jaw. The
                // second jaw carries four pointing back.
                for (int i = 0; i < 5; i++)
                {
                    float tx = 0.5f + i * 0.11f;
                    Tri(tx - 0.03f, 0.52f, tx + 0.03f, 0.52f, tx, 0.44f);
                }
                Pop();
                Push(0.18f, 0.46f, -open);
                Box(0.68f, 0.42f, 0.36f, 0.055f, 0.03f);
                for (int i = 0; i < 4; i++)
                {
                    float tx = 0.56f + i * 0.11f;
                    Tri(tx - 0.03f, 0.47f, tx + 0.03f, 0.47f, tx, 0.55f);
                }
                Pop();
                Disc(0.2f, 0.5f, 0.1f);
                return Pop();
            }
        }

        // Regular n-gon with rounded corners
        private sealed class GonS : Shape
        {
            /// <summary>
            /// R is the distance from the centre to the rounded corners, Round the corner radius,
            /// Rot a rotation in degrees and N the number of sides.
            /// </summary>
            public float X, Y, R, Round, Rot;
            public int N;

            public override float D(float x, float y)
            {
                float lx = x - X, ly = y - Y;
                float cr = Cos(-Rot), sr = Sin(-Rot);
                float rx = lx * cr - ly * sr, ry = lx * sr + ly * cr;
                double period = Math.PI / N;
                // Folds the point's angle, measured from +y by Atan2(rx, ry), into one sector of
                // width 2*period centred on an edge midpoint, giving a in -period..period. The
                // double % handles C#'s negative remainders. Example: N=6, period 30, a point 50
                // degrees from +y gives 50 % 60 = 50, minus 30 = 20.
                double a = (((Math.Atan2(rx, ry) % (2 * period)) + 2 * period) % (2 * period)) - period;
                float len = (float)Math.Sqrt(rx * rx + ry * ry);
                float inner = R - Round;
                // inner is the circumradius of the polygon before rounding. ex measures past the
                // edge line, whose apothem is inner*cos(period), and ey measures along the edge
                // past its half-length inner*sin(period).
                float ex = len * (float)Math.Cos(a) - inner * (float)Math.Cos(period);
                float ey = len * (float)Math.Abs(Math.Sin(a)) - inner * (float)Math.Sin(period);
                // Within the edge's length, ey is clamped to zero so only ex counts. Past the
                // corner, the hypotenuse gives a round distance.
                ey += Clamp(-ey, 0f, inner * (float)Math.Sin(period));
                // Sign(ex) makes the result negative inside the edge line. Subtracting Round grows
                // the shrunk polygon back out to corner distance R.
                return (float)Math.Sqrt(ex * ex + ey * ey) * Math.Sign(ex) - Round;
            }
        }

        /// <summary>
        /// Turns a filled shape into a band of width w centred on its boundary: |D| minus half the
        /// width.
        /// </summary>
        private sealed class GonOutline : Shape
        {
            private readonly Shape inner;
            private readonly float w;

            public GonOutline(Shape shape, float width)
            {
                inner = shape;
                w = width;
            }

            public override float D(float x, float y)
            {
                return Math.Abs(inner.D(x, y)) - w * 0.5f;
            }
        }

        /// <summary>
        /// A band of width w centred on the wrapped shape's boundary, built the same way as
        /// GonOutline.
        /// </summary>
        private sealed class BoxOutline : Shape
        {
            private readonly Shape inner;
            private readonly float w;

            public BoxOutline(Shape shape, float width)
            {
                inner = shape;
                w = width;
            }

            public override float D(float x, float y)
            {
                return Math.Abs(inner.D(x, y)) - w * 0.5f;
            }
        }

        /// <summary>
        /// SlotFrame multiplies each slot silhouette's radius by this value before adding its own
        /// margins.
        /// </summary>
        internal const float SlotInFrame = 0.64f;

        /// <summary>
        /// Builds the Pen for one picture in a unit square without rendering anything, so the same
        /// shapes serve RenderGlyph and Mote. Each case relies on draw order: a Cut removes only
        /// shapes added before it, so strokes meant to sit inside a cut are drawn after it.
        /// </summary>
        internal static Pen Glyph(G g)
        {
            Pen p = new Pen();
            switch (g)
            {
                case G.Njord:
                    p.Arc(0.5f, 0.64f, 0.3f, 200f, 340f, 0.1f);
                    p.Line(0.22f, 0.53f, 0.16f, 0.67f, 0.06f);
                    p.Ring(0.19f, 0.7f, 0.035f, 0.03f);
                    p.Line(0.78f, 0.53f, 0.82f, 0.63f, 0.06f);
                    p.Line(0.5f, 0.36f, 0.5f, 0.92f, 0.045f);
                    p.Quad(0.31f, 0.86f, 0.69f, 0.86f, 0.72f, 0.50f, 0.28f, 0.50f);
                    // The cut opens a slot down the quad and also erases the same stretch of the
                    // pole drawn above. That is why the pole is drawn again right after it.
                    p.Cut().Line(0.5f, 0.52f, 0.5f, 0.84f, 0.035f);
                    p.Line(0.5f, 0.36f, 0.5f, 0.92f, 0.045f);
                    // A wavy line: the sine runs through 1080 degrees, three full waves, across u
                    // 0.06 to 0.94 with amplitude 0.035.
                    p.Curve(t => 0.06f + 0.88f * t, t => 0.17f + 0.035f * Sin(t * 1080f), 30, 0.05f, 0.05f);
                    break;

                // Waving arm with a row of suction cups cut into its side
                case G.Tentacle:
                    p.Curve(t => 0.5f + 0.17f * Sin(t * 300f - 75f) * (1f - 0.3f * t), t => 0.08f + 0.78f * t, 26, 0.17f, 0.045f);
                    p.Arc(0.565f, 0.86f, 0.06f, -40f, 200f, 0.045f);
                    for (int i = 0; i < 3; i++)
                    {
                        // The cups reuse the curve's own formulas at pos, so each sits on the
                        // arm's centre line, shifted sideways by 0.18 r. r = 0.17 - 0.125 pos
                        // follows the stroke's width taper from 0.17 to 0.045. Example: pos 0.4
                        // gives r 0.12 and a cup radius of 0.024.
                        float pos = 0.22f + i * 0.18f, r = 0.17f + -0.125f * pos;
                        p.Cut().Disc(0.5f + 0.17f * Sin(pos * 300f - 75f) * (1f - 0.3f * pos) + r * 0.18f, 0.08f + 0.78f * pos, r * 0.2f);
                    }
                    break;

                // One to three slimmer arms side by side, as many as the guard has left
                case G.T1:
                case G.T2:
                case G.T3:
                    for (int i = 0, n = g == G.T3 ? 3 : g == G.T2 ? 2 : 1; i < n; i++)
                    {
                        // Arms stand 0.3 apart about u 0.5. Each waves like Tentacle's at about
                        // half the sway, and its curl is centred where the stroke ends (the sine
                        // at t = 1 is Sin(225), so 0.09 * -0.707 * 0.7 is about -0.045) plus its
                        // own radius.
                        float cx = 0.5f + (i - (n - 1) * 0.5f) * 0.3f;
                        p.Curve(t => cx + 0.09f * Sin(t * 300f - 75f) * (1f - 0.3f * t), t => 0.08f + 0.74f * t, 22, 0.13f, 0.035f);
                        p.Arc(cx, 0.82f, 0.045f, -40f, 180f, 0.035f);
                    }
                    break;

                case G.TentacleSlam:
                    // The curve's v rises and falls as a half sine over t while the stroke thins
                    // from 0.16 to 0.06. The line at v 0.11 spans the width beneath it.
                    p.Curve(t => 0.1f + 0.72f * t, t => 0.2f + 0.62f * Sin(t * 180f) * (1f - 0.2f * t), 28, 0.16f, 0.06f);
                    p.Line(0.06f, 0.11f, 0.94f, 0.11f, 0.045f);
                    p.Line(0.9f, 0.26f, 0.97f, 0.38f, 0.035f);
                    p.Line(0.72f, 0.28f, 0.66f, 0.4f, 0.035f);
                    break;

                case G.TentacleSweep:
                    p.Arc(0.5f, 0.5f, 0.3f, 110f, 400f, 0.1f);
                    // The arc ends at 40 degrees (400 - 360). The head's tip is pushed 0.07 beyond
                    // that end along 130 degrees, the tangent in the sweep direction, so it
                    // continues the sweep.
                    p.Head(0.5f + 0.3f * Cos(40f) + Cos(130f) * 0.07f, 0.5f + 0.3f * Sin(40f) + Sin(130f) * 0.07f, 130f, 0.2f);
                    p.Disc(0.5f, 0.5f, 0.08f);
                    break;

                case G.FrostArms:
                    p.Line(0.36f, 0.10f, 0.58f, 0.74f, 0.21f);
                    for (int i = 0; i < 4; i++)
                    {
                        // pos samples along the arm from (0.36, 0.10) to (0.58, 0.74), which runs
                        // 0.22 across and rises 0.64.
                        float pos = 0.22f + i * 0.18f, cx2 = 0.36f + 0.22f * pos, cy2 = 0.10f + 0.64f * pos;
                        p.Cut().Line(cx2 - 0.15f, cy2 - 0.03f, cx2 + 0.15f, cy2 + 0.06f, 0.035f);
                    }
                    // Clears a disc around the spot where the flake goes so it stands apart from
                    // the arm, then draws the flake inside the gap.
                    p.Cut().Disc(0.79f, 0.79f, 0.2f);
                    p.Snow(0.79f, 0.79f, 0.15f, 0.04f);
                    break;

                case G.Guard:
                    p.Curve(t => 0.16f + 0.62f * t + 0.07f * Sin(t * 180f), t => 0.10f + 0.80f * t, 22, 0.15f, 0.045f);
                    // Cuts a wide channel along the second arm's path before drawing that arm, so
                    // the first arm shows a gap where the two cross.
                    p.Cut().Curve(t => 0.84f - 0.62f * t - 0.07f * Sin(t * 180f), t => 0.10f + 0.80f * t, 22, 0.25f, 0.13f);
                    p.Curve(t => 0.84f - 0.62f * t - 0.07f * Sin(t * 180f), t => 0.10f + 0.80f * t, 22, 0.15f, 0.045f);
                    break;

                case G.Swing:
                    // A quarter turn of Sin and Cos traces a curve from (0.16, 0.12) to (0.68,
                    // 0.74), thinning from 0.11 to 0.05.
                    p.Curve(t => 0.16f + 0.52f * Sin(t * 90f), t => 0.12f + 0.62f * (1f - Cos(t * 90f)), 22, 0.11f, 0.05f);
                    p.Arc(0.6f, 0.78f, 0.08f, -20f, 200f, 0.05f);
                    p.Disc(0.82f, 0.22f, 0.04f);
                    p.Disc(0.72f, 0.12f, 0.03f);
                    p.Line(0.06f, 0.06f, 0.36f, 0.06f, 0.04f);
                    break;

                case G.Bubble:
                    p.Ring(0.47f, 0.47f, 0.32f, 0.065f);
                    p.Arc(0.47f, 0.47f, 0.21f, 110f, 165f, 0.05f);
                    p.Ring(0.83f, 0.82f, 0.07f, 0.04f);
                    p.Disc(0.86f, 0.58f, 0.035f);
                    break;

                case G.BubbleStab:
                    p.Disc(0.20f, 0.30f, 0.1f);
                    // Three tapered spikes from one hub, each narrowing from about 0.1 to 0.015.
                    p.Line(0.2f, 0.3f, 0.88f, 0.8f, 0.12f, 0.015f);
                    p.Line(0.2f, 0.3f, 0.92f, 0.48f, 0.11f, 0.015f);
                    p.Line(0.2f, 0.3f, 0.74f, 0.12f, 0.1f, 0.015f);
                    break;

                case G.BubbleSlam:
                    p.Disc(0.5f, 0.6f, 0.22f);
                    // The cut line and cut arrowhead carve an arrow out of the disc rather than
                    // drawing one over it.
                    p.Cut().Line(0.5f, 0.78f, 0.5f, 0.56f, 0.07f);
                    p.Cut().Head(0.5f, 0.44f, 270f, 0.16f);
                    p.Line(0.1f, 0.14f, 0.9f, 0.14f, 0.05f);
                    p.Line(0.28f, 0.26f, 0.18f, 0.36f, 0.04f);
                    p.Line(0.72f, 0.26f, 0.82f, 0.36f, 0.04f);
                    break;

                // An inward spiral whose stroke tapers
                case G.BubbleGrab:
                    // The radius shrinks from 0.37 to 0.37*0.18, about 0.067, while the angle
                    // turns 600 degrees, about 1.7 turns.
                    p.Curve(t => 0.5f + 0.37f * (1f - 0.82f * t) * Cos(t * 600f + 30f), t => 0.5f + 0.37f * (1f - 0.82f * t) * Sin(t * 600f + 30f), 40, 0.11f, 0.04f);
                    break;

                // A doorway with an arrow leaving through it
                case G.Exit:
                    p.Box(0.38f, 0.5f, 0.24f, 0.32f, 0.05f);
                    // The inner box is cut to leave a frame, and the small cut opens a gap in its
                    // side where the arrow passes. The arrow comes after both cuts, so they do not
                    // touch it.
                    p.Cut().Box(0.38f, 0.5f, 0.165f, 0.245f, 0.02f);
                    p.Cut().Box(0.60f, 0.50f, 0.07f, 0.13f, 0f);
                    p.Line(0.38f, 0.50f, 0.78f, 0.50f, 0.075f);
                    p.Head(0.94f, 0.50f, 0f, 0.2f);
                    break;

                case G.Cane:
                    p.Line(0.40f, 0.06f, 0.56f, 0.74f, 0.085f);
                    p.Arc(0.665f, 0.74f, 0.105f, 0f, 180f, 0.085f);
                    p.Disc(0.77f, 0.67f, 0.05f);
                    p.Snow(0.22f, 0.76f, 0.13f, 0.035f);
                    break;

                case G.PartSea:
                    // Two quarter-circle walls curl away from the middle, each capped with a disc,
                    // and an arrow runs between them toward v 0.88.
                    p.Arc(0.04f, 0.62f, 0.32f, 270f, 360f, 0.1f);
                    p.Disc(0.36f, 0.62f, 0.06f);
                    p.Arc(0.96f, 0.62f, 0.32f, 180f, 270f, 0.1f);
                    p.Disc(0.64f, 0.62f, 0.06f);
                    p.Line(0.5f, 0.12f, 0.5f, 0.66f, 0.075f);
                    p.Head(0.5f, 0.88f, 90f, 0.20f);
                    break;

                // A cloud with a bolt beneath it
                case G.Storm:
                    p.Disc(0.32f, 0.62f, 0.14f);
                    p.Disc(0.52f, 0.70f, 0.19f);
                    p.Disc(0.70f, 0.60f, 0.14f);
                    p.Box(0.51f, 0.54f, 0.30f, 0.08f, 0.08f);
                    // The rotated square cut clears room beneath the cloud, so the bolt drawn
                    // afterwards stands free of it.
                    p.Cut().Box(0.50f, 0.36f, 0.12f, 0.12f, 0f, 20f);
                    p.Bolt(0.50f, 0.24f, 0.46f);
                    break;

                case G.Snowflake:
                    p.Snow(0.5f, 0.5f, 0.38f, 0.065f);
                    break;

                case G.FrostSphere:
                    p.Arc(0.5f, 0.28f, 0.36f, 0f, 180f, 0.07f);
                    p.Line(0.08f, 0.28f, 0.92f, 0.28f, 0.06f);
                    p.Snow(0.5f, 0.48f, 0.15f, 0.04f);
                    p.Line(0.2f, 0.14f, 0.8f, 0.14f, 0.04f);
                    break;

                case G.BreakSpheres:
                    p.Arc(0.5f, 0.24f, 0.36f, 0f, 180f, 0.075f);
                    p.Line(0.08f, 0.24f, 0.92f, 0.24f, 0.06f);
                    // Cuts a wide zigzag out of whatever it crosses, then draws a thinner zigzag
                    // along part of the same path. The three triangles are loose fragments.
                    p.Cut().Poly(0.06f, 0.50f, 0.66f, 0.43f, 0.52f, 0.56f, 0.42f, 0.47f, 0.30f);
                    p.Poly(0.04f, 0.50f, 0.56f, 0.44f, 0.46f, 0.52f, 0.36f);
                    p.Tri(0.74f, 0.82f, 0.86f, 0.78f, 0.79f, 0.92f);
                    p.Tri(0.18f, 0.80f, 0.28f, 0.88f, 0.15f, 0.92f);
                    p.Tri(0.50f, 0.76f, 0.58f, 0.82f, 0.48f, 0.88f);
                    break;

                case G.Wave:
                    p.Arc(0.46f, 0.38f, 0.30f, 0f, 180f, 0.1f);
                    p.Arc(0.64f, 0.40f, 0.12f, -10f, 250f, 0.06f);
                    p.Line(0.16f, 0.38f, 0.12f, 0.18f, 0.08f);
                    p.Curve(t => 0.04f + 0.92f * t, t => 0.14f + 0.03f * Sin(t * 1080f), 30, 0.055f, 0.055f);
                    break;

                case G.Ray:
                    // Two triangles sharing the edge from (0.5, 0.8) to (0.5, 0.28) form the body.
                    // A tapered tail and two short fins follow, and two small discs are cut out
                    // last.
                    p.Tri(0.50f, 0.80f, 0.06f, 0.44f, 0.5f, 0.28f);
                    p.Tri(0.50f, 0.80f, 0.94f, 0.44f, 0.5f, 0.28f);
                    p.Line(0.50f, 0.3f, 0.50f, 0.04f, 0.05f, 0.015f);
                    p.Line(0.45f, 0.78f, 0.40f, 0.9f, 0.045f);
                    p.Line(0.55f, 0.78f, 0.60f, 0.9f, 0.045f);
                    p.Cut().Disc(0.43f, 0.64f, 0.028f);
                    p.Cut().Disc(0.57f, 0.64f, 0.028f);
                    break;

                case G.RayLeap:
                    p.Arc(0.5f, 0.24f, 0.34f, 22f, 158f, 0.085f);
                    // The head sits at the arc's 22-degree start, pointing along -68 degrees,
                    // opposite to the direction the arc sweeps.
                    p.Head(0.5f + 0.34f * Cos(22f) + Cos(-68f) * 0.08f, 0.24f + 0.34f * Sin(22f) + Sin(-68f) * 0.08f, -68f, 0.18f);
                    p.Curve(t => 0.04f + 0.92f * t, t => 0.12f + 0.03f * Sin(t * 1080f), 30, 0.05f, 0.05f);
                    break;

                case G.Dive:
                    p.Line(0.50f, 0.94f, 0.50f, 0.46f, 0.085f);
                    p.Head(0.50f, 0.30f, 270f, 0.2f);
                    p.Curve(t => 0.04f + 0.92f * t, t => 0.22f + 0.03f * Sin(t * 1080f), 30, 0.05f, 0.05f);
                    p.Curve(t => 0.14f + 0.72f * t, t => 0.08f + 0.025f * Sin(t * 900f), 24, 0.04f, 0.04f);
                    break;

                case G.Speed:
                    p.Chevron(0.48f, 0.5f, 0.25f, 0f, 0.1f);
                    p.Chevron(0.8f, 0.5f, 0.25f, 0f, 0.1f);
                    break;

                // Two lid arcs around a ringed pupil
                case G.Eye:
                    p.Arc(0.5f, 0.16f, 0.44f, 40f, 140f, 0.065f);
                    p.Arc(0.5f, 0.84f, 0.44f, 220f, 320f, 0.065f);
                    p.Ring(0.5f, 0.5f, 0.14f, 0.055f);
                    p.Disc(0.5f, 0.5f, 0.06f);
                    break;

                case G.Serpent:
                    p.Curve(t => 0.5f + 0.24f * Sin(t * 400f + 20f), t => 0.06f + 0.70f * t, 30, 0.08f, 0.13f);
                    // The head sits at the curve's end: Sin(420) is the curve's sine term at t =
                    // 1, where 400 + 20 = 420 degrees.
                    p.Ell(0.5f + 0.24f * Sin(420f) + 0.06f, 0.82f, 0.13f, 0.085f, 15f);
                    p.Cut().Disc(0.5f + 0.24f * Sin(420f) + 0.10f, 0.85f, 0.022f);
                    p.Poly(0.025f, 0.5f + 0.24f * Sin(420f) + 0.18f, 0.84f, 0.92f, 0.9f);
                    p.Poly(0.025f, 0.5f + 0.24f * Sin(420f) + 0.18f, 0.84f, 0.94f, 0.8f);
                    break;

                case G.Thor:
                    p.Hammer(0.5f, 0.5f, 180f, 1f);
                    break;

                // The hammer between two bolts
                case G.ThorCharged:
                    p.Hammer(0.5f, 0.52f, 180f, 0.82f);
                    p.Bolt(0.13f, 0.56f, 0.3f);
                    p.Bolt(0.87f, 0.56f, 0.3f);
                    break;

                // A tilted hammer with speed lines behind it
                case G.Throw:
                    p.Hammer(0.6f, 0.58f, -35f, 0.72f);
                    p.Line(0.06f, 0.30f, 0.32f, 0.42f, 0.04f);
                    p.Line(0.04f, 0.50f, 0.28f, 0.58f, 0.04f);
                    p.Line(0.12f, 0.12f, 0.36f, 0.26f, 0.04f);
                    break;

                // The hammer circled by two arrows
                case G.Flight:
                    p.Hammer(0.5f, 0.5f, -25f, 0.55f);
                    p.Arc(0.5f, 0.5f, 0.4f, 25f, 145f, 0.055f);
                    // Each arrowhead sits at the end of its arc and points 90 degrees past that
                    // end angle, along the sweep: 145 + 90 = 235, and 325 + 90 = 415, written as
                    // 55.
                    p.Head(0.5f + 0.4f * Cos(145f) + Cos(235f) * 0.06f, 0.5f + 0.4f * Sin(145f) + Sin(235f) * 0.06f, 235f, 0.15f);
                    p.Arc(0.5f, 0.5f, 0.4f, 205f, 325f, 0.055f);
                    p.Head(0.5f + 0.4f * Cos(325f) + Cos(55f) * 0.06f, 0.5f + 0.4f * Sin(325f) + Sin(55f) * 0.06f, 55f, 0.15f);
                    break;

                // A large bolt with two sparks
                case G.SkyBeam:
                    p.Bolt(0.5f, 0.5f, 0.95f);
                    p.Line(0.14f, 0.86f, 0.24f, 0.76f, 0.04f);
                    p.Line(0.86f, 0.86f, 0.76f, 0.76f, 0.04f);
                    break;

                case G.Pin:
                    p.Hammer(0.5f, 0.46f, 0f, 0.78f);
                    p.Line(0.06f, 0.10f, 0.94f, 0.10f, 0.05f);
                    p.Chevron(0.12f, 0.4f, 0.07f, 270f, 0.04f);
                    p.Chevron(0.88f, 0.4f, 0.07f, 270f, 0.04f);
                    break;

                case G.MightyThrow:
                    p.Hammer(0.34f, 0.38f, -45f, 0.56f);
                    p.Line(0.46f, 0.46f, 0.78f, 0.78f, 0.07f);
                    p.Head(0.94f, 0.94f, 45f, 0.20f);
                    p.Disc(0.16f, 0.78f, 0.045f);
                    p.Disc(0.30f, 0.9f, 0.035f);
                    p.Disc(0.08f, 0.62f, 0.03f);
                    break;

                // The hammer striking a ground line, cracks and sparks either side
                case G.GroundSlam:
                    p.Hammer(0.5f, 0.56f, 0f, 0.74f);
                    p.Line(0.04f, 0.16f, 0.96f, 0.16f, 0.05f);
                    p.Poly(0.04f, 0.5f, 0.16f, 0.4f, 0.08f, 0.44f, 0.02f);
                    p.Poly(0.04f, 0.5f, 0.16f, 0.62f, 0.06f);
                    p.Line(0.18f, 0.30f, 0.08f, 0.38f, 0.035f);
                    p.Line(0.82f, 0.30f, 0.92f, 0.38f, 0.035f);
                    break;

                case G.SkyLeap:
                    // A parabola: 2.88 t(1-t) peaks at 0.72 when t = 0.5, so the path rises from v
                    // 0.16 to 0.88 and comes back to 0.16 at u 0.80.
                    p.Curve(t => 0.10f + 0.70f * t, t => 0.16f + 2.88f * t * (1f - t), 26, 0.07f, 0.07f);
                    p.Head(0.86f, 0.06f, -70f, 0.2f);
                    p.Ell(0.85f, 0.06f, 0.11f, 0.03f);
                    p.Bolt(0.20f, 0.74f, 0.26f);
                    break;

                case G.Uppercut:
                    p.Fist(0.5f, 0.38f, 0f, 0.72f);
                    p.Line(0.5f, 0.66f, 0.5f, 0.8f, 0.07f);
                    p.Head(0.5f, 0.96f, 90f, 0.18f);
                    p.Line(0.16f, 0.62f, 0.2f, 0.8f, 0.035f);
                    p.Line(0.84f, 0.62f, 0.8f, 0.8f, 0.035f);
                    break;

                // Two fists side by side
                case G.Fists:
                    p.Fist(0.30f, 0.50f, 10f, 0.62f);
                    p.Fist(0.70f, 0.50f, -10f, 0.62f);
                    break;

                case G.TearTree:
                    p.Box(0.56f, 0.34f, 0.065f, 0.2f, 0.02f);
                    p.Disc(0.56f, 0.70f, 0.20f);
                    p.Disc(0.40f, 0.60f, 0.13f);
                    p.Disc(0.72f, 0.60f, 0.13f);
                    p.Line(0.56f, 0.16f, 0.42f, 0.05f, 0.045f);
                    p.Line(0.56f, 0.16f, 0.70f, 0.05f, 0.045f);
                    p.Line(0.14f, 0.18f, 0.14f, 0.58f, 0.06f);
                    p.Head(0.14f, 0.76f, 90f, 0.16f);
                    break;

                // A log with its cut end showing
                case G.Log:
                    p.Box(0.5f, 0.5f, 0.38f, 0.13f, 0.12f, 15f);
                    p.Cut().Ell(0.85f, 0.59f, 0.05f, 0.08f, 15f);
                    p.Disc(0.85f, 0.59f, 0.025f);
                    break;

                // The log over a ground line, impact sparks either side
                case G.LogSlam:
                    p.Box(0.5f, 0.56f, 0.36f, 0.12f, 0.11f, 0f);
                    p.Line(0.04f, 0.14f, 0.96f, 0.14f, 0.05f);
                    p.Line(0.2f, 0.28f, 0.12f, 0.36f, 0.035f);
                    p.Line(0.8f, 0.28f, 0.88f, 0.36f, 0.035f);
                    p.Line(0.5f, 0.96f, 0.5f, 0.76f, 0.05f);
                    break;

                // The log with speed lines behind it
                case G.LogHurl:
                    p.Box(0.6f, 0.56f, 0.32f, 0.12f, 0.11f, 0f);
                    p.Line(0.04f, 0.40f, 0.24f, 0.40f, 0.04f);
                    p.Line(0.06f, 0.56f, 0.22f, 0.56f, 0.04f);
                    p.Line(0.04f, 0.72f, 0.24f, 0.72f, 0.04f);
                    p.Line(0.08f, 0.2f, 0.92f, 0.2f, 0.04f);
                    break;

                // A crosshair
                case G.Mark:
                    p.Ring(0.5f, 0.5f, 0.28f, 0.065f);
                    p.Line(0.5f, 0.04f, 0.5f, 0.26f, 0.065f);
                    p.Line(0.5f, 0.74f, 0.5f, 0.96f, 0.065f);
                    p.Line(0.04f, 0.5f, 0.26f, 0.5f, 0.065f);
                    p.Line(0.74f, 0.5f, 0.96f, 0.5f, 0.065f);
                    p.Disc(0.5f, 0.5f, 0.055f);
                    break;

                case G.Hug:
                    // Two arcs of 150 degrees each wrap a centre disc. A disc sits on each free
                    // end: -70 starts the second arc and 250 ends the first.
                    p.Arc(0.5f, 0.5f, 0.32f, 100f, 250f, 0.1f);
                    p.Arc(0.5f, 0.5f, 0.32f, -70f, 80f, 0.1f);
                    p.Disc(0.5f, 0.5f, 0.12f);
                    p.Disc(0.5f + 0.32f * Cos(-70f), 0.5f + 0.32f * Sin(-70f), 0.07f);
                    p.Disc(0.5f + 0.32f * Cos(250f), 0.5f + 0.32f * Sin(250f), 0.07f);
                    break;

                // A six-spoked wheel
                case G.Chariot:
                    p.Ring(0.5f, 0.5f, 0.35f, 0.075f);
                    // Spokes are offset 15 degrees from the axes and reach 0.34, just short of the
                    // ring's 0.35 radius.
                    for (int i = 0; i < 6; i++)
                        p.Line(0.5f, 0.5f, 0.5f + 0.34f * Cos(i * 60f + 15f), 0.5f + 0.34f * Sin(i * 60f + 15f), 0.05f);
                    p.Disc(0.5f, 0.5f, 0.085f);
                    break;

                case G.Climb:
                    p.Chevron(0.5f, 0.5f, 0.24f, 90f, 0.1f);
                    p.Chevron(0.5f, 0.82f, 0.24f, 90f, 0.1f);
                    break;

                // An arrow to the right over a bolt
                case G.Dash:
                    p.Line(0.06f, 0.42f, 0.66f, 0.42f, 0.075f);
                    p.Head(0.92f, 0.42f, 0f, 0.22f);
                    p.Bolt(0.32f, 0.72f, 0.34f);
                    break;

                // An arrow pointing down onto a ground line
                case G.Land:
                    p.Line(0.5f, 0.92f, 0.5f, 0.48f, 0.08f);
                    p.Head(0.50f, 0.3f, 270f, 0.2f);
                    p.Line(0.1f, 0.14f, 0.9f, 0.14f, 0.06f);
                    break;

                case G.Kvasir:
                    p.Line(0.38f, 0.08f, 0.38f, 0.92f, 0.1f);
                    p.Line(0.38f, 0.90f, 0.70f, 0.68f, 0.09f);
                    p.Line(0.38f, 0.68f, 0.70f, 0.46f, 0.09f);
                    break;

                // Three fletched arrows
                case G.Volley:
                    for (int i = 0; i < 3; i++)
                    {
                        // ox is each arrow's tail and tx its tip, both stepping 0.2 per arrow. The
                        // shaft drops 0.62 while moving 0.14 left, so atan2(-0.62, -0.14) gives
                        // about 257 degrees, the angle used for the heads.
                        float ox = 0.34f + i * 0.20f, tx = 0.20f + i * 0.20f;
                        p.Line(ox, 0.94f, tx, 0.32f, 0.045f);
                        p.Head(tx - 0.035f, 0.16f, 257f, 0.17f);
                        p.Line(ox, 0.94f, ox - 0.06f, 0.84f, 0.035f);
                        p.Line(ox, 0.94f, ox + 0.05f, 0.83f, 0.035f);
                    }
                    break;

                case G.Ghost:
                    p.Ghost(0.5f, 0.5f, 1f);
                    break;

                // A ghost with an arrow toward a figure
                case G.Possess:
                    p.Ghost(0.30f, 0.60f, 0.58f);
                    p.Disc(0.78f, 0.66f, 0.08f);
                    p.Box(0.78f, 0.36f, 0.09f, 0.17f, 0.05f);
                    p.Line(0.46f, 0.42f, 0.58f, 0.42f, 0.06f);
                    p.Head(0.68f, 0.42f, 0f, 0.13f);
                    break;

                case G.Disguise:
                    p.Disc(0.30f, 0.42f, 0.17f);
                    p.Disc(0.70f, 0.42f, 0.17f);
                    p.Disc(0.5f, 0.58f, 0.22f);
                    p.Box(0.5f, 0.30f, 0.36f, 0.10f, 0.07f);
                    // The two eye holes are cut from the face discs and the band over them.
                    p.Cut().Ell(0.43f, 0.50f, 0.035f, 0.05f);
                    p.Cut().Ell(0.57f, 0.50f, 0.035f, 0.05f);
                    p.Line(0.18f, 0.12f, 0.82f, 0.12f, 0.04f);
                    break;

                // An arrow pointing up, with two sparkles
                case G.SkyArrow:
                    p.Line(0.50f, 0.10f, 0.50f, 0.70f, 0.06f);
                    p.Head(0.50f, 0.92f, 90f, 0.22f);
                    p.Line(0.50f, 0.14f, 0.40f, 0.04f, 0.04f);
                    p.Line(0.50f, 0.14f, 0.60f, 0.04f, 0.04f);
                    p.Line(0.16f, 0.58f, 0.16f, 0.82f, 0.03f, 0.03f);
                    p.Line(0.06f, 0.70f, 0.26f, 0.70f, 0.03f);
                    p.Line(0.84f, 0.34f, 0.84f, 0.54f, 0.03f);
                    p.Line(0.76f, 0.44f, 0.92f, 0.44f, 0.03f);
                    break;

                case G.Pounce:
                    p.Line(0.44f, 0.38f, 0.90f, 0.88f, 0.13f, 0.01f);
                    p.Line(0.32f, 0.46f, 0.52f, 0.26f, 0.055f);
                    p.Line(0.40f, 0.34f, 0.16f, 0.10f, 0.08f);
                    p.Line(0.10f, 0.62f, 0.30f, 0.70f, 0.035f);
                    p.Line(0.06f, 0.48f, 0.22f, 0.54f, 0.035f);
                    break;

                // An open book with lines on each page
                case G.Book:
                    p.Quad(0.06f, 0.72f, 0.47f, 0.66f, 0.47f, 0.20f, 0.06f, 0.26f);
                    p.Quad(0.53f, 0.66f, 0.94f, 0.72f, 0.94f, 0.26f, 0.53f, 0.2f);
                    for (int i = 0; i < 3; i++)
                    {
                        float yy = 0.58f - i * 0.12f;
                        // Text lines are cut out of the pages. The spine stroke is drawn after the
                        // loop, so the cuts do not touch it.
                        p.Cut().Line(0.14f, yy + 0.01f, 0.40f, yy - 0.02f, 0.03f);
                        p.Cut().Line(0.60f, yy - 0.02f, 0.86f, yy + 0.01f, 0.03f);
                    }
                    p.Line(0.5f, 0.14f, 0.5f, 0.2f, 0.06f);
                    break;

                case G.Rune:
                    p.Ring(0.5f, 0.5f, 0.38f, 0.055f);
                    p.Poly(0.085f, 0.64f, 0.76f, 0.36f, 0.5f, 0.64f, 0.24f);
                    break;

                // A small open book with beams rising off it
                case G.BookBeam:
                    // Reuses Book's page coordinates inside a Push, drawing the pages at 0.55
                    // scale centred on (0.3, 0.3).
                    p.Push(0.30f, 0.30f, 0f, 0.55f);
                    p.Quad(0.06f, 0.72f, 0.47f, 0.66f, 0.47f, 0.20f, 0.06f, 0.26f);
                    p.Quad(0.53f, 0.66f, 0.94f, 0.72f, 0.94f, 0.26f, 0.53f, 0.2f);
                    p.Pop();
                    p.Line(0.36f, 0.5f, 0.92f, 0.92f, 0.07f, 0.03f);
                    p.Line(0.48f, 0.42f, 0.94f, 0.66f, 0.04f, 0.015f);
                    p.Line(0.30f, 0.56f, 0.60f, 0.94f, 0.04f, 0.015f);
                    break;

                case G.Orb:
                    p.Disc(0.5f, 0.5f, 0.21f);
                    p.Ring(0.5f, 0.5f, 0.34f, 0.04f);
                    p.Cut().Disc(0.43f, 0.57f, 0.06f);
                    p.Line(0.84f, 0.76f, 0.84f, 0.94f, 0.03f);
                    p.Line(0.75f, 0.85f, 0.93f, 0.85f, 0.03f);
                    break;

                // Stacked rounded layers with an entrance cut into the lowest
                case G.Hive:
                    p.Box(0.5f, 0.20f, 0.32f, 0.075f, 0.075f);
                    p.Box(0.5f, 0.37f, 0.29f, 0.075f, 0.075f);
                    p.Box(0.5f, 0.54f, 0.24f, 0.075f, 0.075f);
                    p.Box(0.5f, 0.70f, 0.16f, 0.07f, 0.07f);
                    p.Cut().Ell(0.5f, 0.2f, 0.075f, 0.065f);
                    p.Line(0.5f, 0.76f, 0.5f, 0.93f, 0.045f);
                    break;

                // Three bees, the last one larger
                case G.Bees:
                    for (int i = 0; i < 3; i++)
                    {
                        // Picks each bee's centre by index, giving (0.30, 0.62), (0.68, 0.70) and
                        // (0.46, 0.30) as passed to Ell, and scales the third bee by 1.15.
                        float beeX = i == 0 ? 0.30f : (i == 1 ? 0.68f : 0.46f), beeY = i == 0 ? 0.62f : (i == 1 ? 0.70f : 0.30f);
                        float s = i == 2 ? 1.15f : 0.9f;
                        p.Ell(beeX, beeY, 0.10f * s, 0.065f * s, 15f);
                        // A cut across each body makes its stripe. The two rings are wings, drawn
                        // after the cut so it does not erase them.
                        p.Cut().Line(beeX - 0.01f * s, beeY - 0.07f * s, beeX + 0.01f * s, beeY + 0.07f * s, 0.022f * s);
                        p.Ring(beeX - 0.03f * s, beeY + 0.10f * s, 0.045f * s, 0.025f * s);
                        p.Ring(beeX + 0.04f * s, beeY + 0.10f * s, 0.045f * s, 0.025f * s);
                    }
                    break;

                // Nine bees wheeling out from the middle, growing as they come round
                case G.Swarm:
                    for (int i = 0; i < 9; i++)
                    {
                        // Each step turns 70 degrees and moves 0.035 out, so the last bee sits at
                        // 590 (230) degrees, 0.36 from the centre, at scale 0.99. Its frame is
                        // turned to fly along the turn with its wings outward.
                        float a = 30f + i * 70f, r = 0.08f + i * 0.035f;
                        p.Push(0.5f + r * Cos(a), 0.5f + r * Sin(a), a - 90f, 0.35f + i * 0.08f);
                        p.Ell(0.5f, 0.5f, 0.10f, 0.065f);
                        // Only the three nearest get Bees' stripe and wings; the rest are specks.
                        if (i >= 6)
                        {
                            p.Cut().Line(0.49f, 0.43f, 0.51f, 0.57f, 0.022f);
                            p.Ring(0.47f, 0.60f, 0.045f, 0.025f);
                            p.Ring(0.54f, 0.60f, 0.045f, 0.025f);
                        }
                        p.Pop();
                    }
                    break;

                // A curved blade with guard, grip and pommel
                case G.Dagger:
                    p.Curve(t => 0.26f + 0.52f * Cos(70f - t * 55f), t => 0.16f + 0.52f * Sin(70f - t * 55f) * 0.4f + t * 0.62f, 22, 0.13f, 0.015f);
                    p.Line(0.24f, 0.46f, 0.5f, 0.3f, 0.055f);
                    p.Line(0.32f, 0.32f, 0.14f, 0.1f, 0.08f);
                    p.Disc(0.12f, 0.08f, 0.05f);
                    break;

                // A ball with cracks cut into it
                case G.EarthBall:
                    p.Disc(0.5f, 0.5f, 0.38f);
                    p.Cut().Poly(0.04f, 0.28f, 0.72f, 0.44f, 0.56f, 0.38f, 0.4f);
                    p.Cut().Poly(0.04f, 0.62f, 0.84f, 0.58f, 0.64f, 0.74f, 0.5f);
                    p.Cut().Poly(0.04f, 0.48f, 0.16f, 0.56f, 0.32f, 0.70f, 0.28f);
                    break;

                case G.Gator:
                    // The jaws open 14 degrees each way.
                    p.Jaws(0.5f, 0.5f, 1f, 14f);
                    break;

                // Nearly closed jaws with marks at the snout
                case G.Bite:
                    p.Jaws(0.46f, 0.50f, 0.86f, 4f);
                    p.Line(0.86f, 0.74f, 0.96f, 0.84f, 0.035f);
                    p.Line(0.86f, 0.26f, 0.96f, 0.16f, 0.035f);
                    p.Line(0.90f, 0.50f, 0.98f, 0.50f, 0.035f);
                    break;

                // Open jaws with speed lines behind them
                case G.Lunge:
                    p.Jaws(0.6f, 0.50f, 0.74f, 12f);
                    p.Line(0.04f, 0.36f, 0.26f, 0.36f, 0.04f);
                    p.Line(0.02f, 0.50f, 0.22f, 0.50f, 0.04f);
                    p.Line(0.04f, 0.64f, 0.26f, 0.64f, 0.04f);
                    break;

                // An anvil with three sparks
                case G.Brokkr:
                    p.Box(0.54f, 0.62f, 0.30f, 0.075f, 0.02f);
                    p.Tri(0.25f, 0.69f, 0.25f, 0.55f, 0.040f, 0.64f);
                    p.Box(0.54f, 0.45f, 0.12f, 0.11f, 0.01f);
                    p.Box(0.54f, 0.26f, 0.26f, 0.07f, 0.02f);
                    p.Line(0.62f, 0.78f, 0.70f, 0.92f, 0.035f);
                    p.Line(0.50f, 0.78f, 0.44f, 0.94f, 0.035f);
                    p.Line(0.74f, 0.74f, 0.88f, 0.84f, 0.035f);
                    break;

                // Mouse-button marks
                case G.MouseL:
                case G.MouseR:
                case G.MouseM:
                    p.Box(0.5f, 0.47f, 0.27f, 0.42f, 0.25f);
                    p.Cut().Line(0.5f, 0.5f, 0.5f, 0.92f, 0.07f);
                    p.Cut().Line(0.18f, 0.5f, 0.82f, 0.5f, 0.07f);
                    // The button at u 0.36 stays solid only for MouseL, and the one at 0.64 only
                    // for MouseR. MouseM hollows both and then adds a wheel. RenderGlyph sends
                    // these values to RenderMouse, so this drawing is used only when Glyph or Mote
                    // is called with them.
                    if (g != G.MouseL) p.Cut().Box(0.36f, 0.7f, 0.075f, 0.13f, 0.06f);
                    if (g != G.MouseR) p.Cut().Box(0.64f, 0.7f, 0.075f, 0.13f, 0.06f);
                    if (g == G.MouseM) p.Box(0.5f, 0.7f, 0.05f, 0.11f, 0.05f);
                    break;

                // A shield: square top, pointed bottom
                case G.Shield:
                    p.Box(0.5f, 0.64f, 0.32f, 0.22f, 0.07f);
                    p.Tri(0.18f, 0.50f, 0.82f, 0.50f, 0.5f, 0.04f);
                    break;

                // A clock face
                case G.Hold:
                    // A thick ring with two hand strokes from the centre, one along v and one
                    // along u.
                    p.Ring(0.5f, 0.5f, 0.34f, 0.12f);
                    p.Line(0.5f, 0.5f, 0.5f, 0.74f, 0.10f);
                    p.Line(0.5f, 0.50f, 0.68f, 0.50f, 0.10f);
                    break;

                // A single chevron
                case G.Jump:
                    p.Chevron(0.5f, 0.7f, 0.30f, 90f, 0.16f);
                    break;

                // Two chevrons
                case G.Jump2:
                    p.Chevron(0.5f, 0.52f, 0.26f, 90f, 0.13f);
                    p.Chevron(0.5f, 0.88f, 0.26f, 90f, 0.13f);
                    break;

                // A single chevron the other way
                case G.Crouch:
                    p.Chevron(0.5f, 0.3f, 0.30f, 270f, 0.16f);
                    break;

                // Two chevrons to the right
                case G.Run:
                    p.Chevron(0.5f, 0.50f, 0.24f, 0f, 0.14f);
                    p.Chevron(0.84f, 0.50f, 0.24f, 0f, 0.14f);
                    break;

                // Four arrowheads around a dot
                case G.Move:
                    p.Head(0.50f, 0.96f, 90f, 0.26f);
                    p.Head(0.50f, 0.04f, 270f, 0.26f);
                    p.Head(0.04f, 0.50f, 180f, 0.26f);
                    p.Head(0.96f, 0.50f, 0f, 0.26f);
                    p.Disc(0.5f, 0.5f, 0.1f);
                    break;

                // A drop with a highlight cut into it
                case G.Drop:
                    p.Disc(0.5f, 0.36f, 0.27f);
                    p.Tri(0.25f, 0.44f, 0.75f, 0.44f, 0.5f, 0.94f);
                    p.Cut().Arc(0.5f, 0.36f, 0.16f, 190f, 250f, 0.06f);
                    break;

                case G.Cloud:
                    // Three discs and a rounded box joined under them into one cloud outline.
                    p.Disc(0.3f, 0.44f, 0.17f);
                    p.Disc(0.52f, 0.56f, 0.23f);
                    p.Disc(0.73f, 0.44f, 0.16f);
                    p.Box(0.52f, 0.36f, 0.34f, 0.10f, 0.10f);
                    break;

                // The stave, its string and the nocked arrow
                case G.Bow:
                    p.Arc(0.16f, 0.5f, 0.44f, -60f, 60f, 0.09f);
                    p.Line(0.38f, 0.88f, 0.38f, 0.12f, 0.03f);
                    p.Line(0.08f, 0.50f, 0.76f, 0.50f, 0.045f);
                    p.Head(0.94f, 0.5f, 0f, 0.18f);
                    break;

                // A diagonal blade with guard and grip
                case G.Knife:
                    p.Line(0.36f, 0.36f, 0.90f, 0.90f, 0.17f, 0.01f);
                    p.Line(0.24f, 0.44f, 0.44f, 0.24f, 0.07f);
                    p.Line(0.30f, 0.30f, 0.08f, 0.08f, 0.1f);
                    break;

                // The shield struck through
                case G.NoShield:
                    p.Box(0.5f, 0.64f, 0.32f, 0.22f, 0.07f);
                    p.Tri(0.18f, 0.50f, 0.82f, 0.50f, 0.5f, 0.04f);
                    // A wide cut clears a diagonal band through the shield, and a narrower stroke
                    // is drawn inside it, leaving a gap either side of the slash.
                    p.Cut().Line(0.12f, 0.12f, 0.88f, 0.88f, 0.20f);
                    p.Line(0.14f, 0.14f, 0.86f, 0.86f, 0.09f);
                    break;

                case G.Fehu:
                    p.Line(0.36f, 0.08f, 0.36f, 0.92f, 0.1f);
                    p.Line(0.36f, 0.50f, 0.70f, 0.74f, 0.09f);
                    p.Line(0.36f, 0.68f, 0.70f, 0.92f, 0.09f);
                    break;

                // A bubble with a highlight
                case G.MoteBubble:
                    p.Ring(0.5f, 0.5f, 0.36f, 0.11f);
                    p.Arc(0.5f, 0.5f, 0.2f, 105f, 165f, 0.09f);
                    break;

                // A leaf with its midrib cut out
                case G.MoteLeaf:
                    p.Ell(0.5f, 0.5f, 0.42f, 0.20f, 45f);
                    p.Cut().Line(0.24f, 0.24f, 0.76f, 0.76f, 0.04f);
                    break;

                // A pointed leaf on its stalk, the midrib cut out
                case G.Leaf:
                    // The blade lies along 50 degrees: its far end is at (0.71, 0.77), and the
                    // head carries it on to a point; the stalk leaves its near end at (0.33, 0.31).
                    p.Ell(0.52f, 0.54f, 0.30f, 0.17f, 50f);
                    p.Head(0.78f, 0.85f, 50f, 0.16f);
                    p.Line(0.33f, 0.31f, 0.20f, 0.12f, 0.05f, 0.03f);
                    p.Cut().Line(0.35f, 0.33f, 0.72f, 0.78f, 0.035f);
                    break;

                // A gilt flake: a lozenge with a glint cut along its upper left
                case G.Gilt:
                    p.Quad(0.50f, 0.84f, 0.70f, 0.50f, 0.50f, 0.16f, 0.30f, 0.50f);
                    p.Cut().Line(0.40f, 0.53f, 0.48f, 0.69f, 0.04f);
                    break;

                // A four-pointed star: two thin diamonds crossed over a small disc
                case G.Star:
                    p.Quad(0.50f, 0.88f, 0.57f, 0.50f, 0.50f, 0.12f, 0.43f, 0.50f);
                    p.Quad(0.12f, 0.50f, 0.50f, 0.57f, 0.88f, 0.50f, 0.50f, 0.43f);
                    p.Disc(0.5f, 0.5f, 0.1f);
                    break;
            }

            // Field of an empty list is 1e9, so a value with no shapes would render fully
            // transparent.
            return p;
        }

        // Glyph fill colours per slot style, top then bottom
        private static void Palette(int style, out float[] top, out float[] bottom)
        {
            // Styles 0 to 3 give the slot colours. Any other value, including RenderGlyph's
            // default of -1, falls to a neutral white-to-grey.
            switch (style)
            {
                case 0: top = new[] { 0.88f, 0.95f, 1f }; bottom = new[] { 0.50f, 0.66f, 0.80f }; break; // icy white-blue
                case 1: top = new[] { 1f, 0.84f, 0.44f }; bottom = new[] { 0.84f, 0.48f, 0.13f }; break; // gold
                case 2: top = new[] { 1f, 0.86f, 0.48f }; bottom = new[] { 0.82f, 0.50f, 0.15f }; break; // gold
                case 3: top = new[] { 1f, 0.72f, 0.46f }; bottom = new[] { 0.72f, 0.32f, 0.14f }; break; // orange-red
                default: top = new[] { 1f, 1f, 1f }; bottom = new[] { 0.82f, 0.84f, 0.86f }; break;
            }
        }

        // Shading from the field's gradient: edges facing the light brighten, the others darken
        internal static float Bevel(List<Shape> shapes, float u, float v, float d, float px)
        {
            // e is one pixel in field units when px is the drawing's span in pixels. The central
            // differences sample the full Field, cuts included, so the gradient follows the
            // combined outline.
            float e = 1f / px;
            float gx = Field(shapes, u + e, v) - Field(shapes, u - e, v);
            float gy = Field(shapes, u, v + e) - Field(shapes, u, v - e);
            float mag = (float)Math.Sqrt(gx * gx + gy * gy);
            // A flat field with zero gradient returns no shading instead of dividing by zero.
            if (mag < 1e-6f) return 0f;
            // The gradient points outward, and the fixed light direction (-0.55, 0.83) is close to
            // unit length, so facing runs from about -1 to 1.
            float facing = (gx * -0.55f + gy * 0.83f) / mag;
            // soft fades the shading toward the interior. It is 1 on the outline (d = 0) and falls
            // to 0 three pixels inside, where d*px = -3.
            float soft = Clamp01(1f + d * px / 3f);
            return facing * soft;
        }

        // A glyph as a tinted, bevelled fill with an optional outer rim in the alpha
        internal static Bitmap RenderGlyph(G g, int size, float rim, int style = -1)
        {
            // Mouse glyphs have their own renderer, which ignores rim and style.
            if (g == G.MouseL || g == G.MouseR || g == G.MouseM) return RenderMouse(g, size);
            Pen p = Glyph(g);
            Palette(style, out float[] c0, out float[] c1);
            Bitmap bmp = new Bitmap(size, size);
            float margin = 0.08f; // margin left around the drawing on each side
            // span is the drawing's width in pixels, and multiplying a field distance by it
            // converts that distance to pixels. Example: size 64 gives span 64*0.84 = 53.76.
            float span = size * (1f - 2f * margin);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // u and v map the pixel centre into the glyph's unit square with the margin
                    // removed, so they run slightly below 0 and above 1 near the bitmap edges.
                    float u = ((x + 0.5f) / size - margin) / (1f - 2f * margin), v = ((y + 0.5f) / size - margin) / (1f - 2f * margin);
                    float d = Field(p.Shapes, u, v);
                    // fill is 1 from half a pixel inside the outline, 0 from half a pixel outside,
                    // and ramps linearly between: one pixel of antialiasing.
                    float fill = Clamp01(0.5f - d * span);
                    // The rim is a wider, softer ramp centred rim units outside the outline and
                    // capped at 0.75. Example: rim 0.04 with span 53.76 stays at full strength to
                    // about 1.3 pixels past the outline and fades out by about 3 pixels.
                    float rimA = rim > 0f ? Clamp01(0.5f - (d - rim) * span * 0.6f) * 0.75f : 0f;
                    // Alpha composites the fill over the rim.
                    float a = fill + rimA * (1f - fill);
                    int basePx = (y * size + x) * 4;
                    // The fill blends from the bottom colour to the top colour along v; the rim stays dark
                    float mix = Clamp01(v * 1.1f - 0.05f);
                    // Bevel costs four extra Field evaluations, so it runs only where the fill
                    // shows.
                    float bevel = fill > 0f ? Bevel(p.Shapes, u, v, d, span) : 0f;
                    for (int k = 0; k < 3; k++)
                    {
                        float tint = c1[k] + (c0[k] - c1[k]) * mix;
                        // Bevel scales the tint by up to 30 percent either way and adds a lift of
                        // up to 0.25 on lit edges only.
                        tint = tint * (1f + 0.3f * bevel) + Math.Max(0f, bevel) * 0.25f;
                        // Colour is stored un-premultiplied. The fill's share of alpha, fill/a,
                        // scales the tint so rim-only pixels stay black. Where alpha is near zero,
                        // the raw tint is stored to avoid the division.
                        bmp.Px[basePx + k] = a > 0.0001f ? Math.Min(1f, tint) * fill / a : tint;
                    }
                    bmp.Px[basePx + 3] = a;
                }
            return bmp;
        }

        // A mouse outline with the pressed button shaded and click strokes beside it
        internal static Bitmap RenderMouse(G g, int size)
        {
            // Works in the raw unit square with no margin, unlike RenderGlyph. The body and wheel
            // are kept as separate shapes because each serves both as a fill and as an outline.
            bool left = g == G.MouseL, right = g == G.MouseR, mid = g == G.MouseM;
            Shape body = new BoxS { X = 0.5f, Y = 0.40f, Hx = 0.25f, Hy = 0.36f, Round = 0.24f };
            Pen divider = new Pen();
            divider.Line(0.5f, 0.48f, 0.5f, 0.76f, 0.065f);
            divider.Line(0.25f, 0.48f, 0.75f, 0.48f, 0.065f);
            Shape wheel = new BoxS { X = 0.5f, Y = 0.63f, Hx = 0.055f, Hy = 0.10f, Round = 0.055f };
            Pen strokes = new Pen();
            // s is -1 for the left button and +1 for the right, mirroring the three strokes about
            // u 0.5. MouseL puts hx at 0.23 and MouseR at 0.77.
            if (left || right)
            {
                float s = left ? -1f : 1f, hx = 0.5f + s * 0.27f; // click strokes beside the pressed button
                float hy = 0.74f;
                strokes.Line(hx + s * 0.05f, hy + 0.06f, hx + s * 0.14f, hy + 0.14f, 0.055f);
                strokes.Line(hx + s * 0.02f, hy + 0.10f, hx + s * 0.02f, hy + 0.2f, 0.055f);
                strokes.Line(hx + s * 0.08f, hy + 0.01f, hx + s * 0.18f, hy + 0.01f, 0.055f);
            }
            else
            {
                // The middle button gets a symmetric fan of three strokes past the end of the
                // body.
                strokes.Line(0.5f, 0.86f, 0.5f, 0.97f, 0.055f);
                strokes.Line(0.40f, 0.84f, 0.34f, 0.93f, 0.055f);
                strokes.Line(0.60f, 0.84f, 0.66f, 0.93f, 0.055f);
            }
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    float d = body.D(u, v);
                    float cover = Clamp01(0.5f - d * size);
                    // The body's base shade is 0.2 of its coverage; the lines and the pressed half
                    // raise it.
                    float shade = cover * 0.2f;
                    // Only the pressed half gets hatching: past v 0.48, the divider's height, and
                    // on its own side of u 0.5. For MouseM the condition is always false.
                    if (v > 0.48f && (left ? u < 0.5f : right ? u > 0.5f : false))
                    {
                        // sin((u+v)*38) makes diagonal bands about 2π/38, or 0.165 units, apart
                        // along u+v. Pixels with wash above -0.35 get full shade and the rest get
                        // half.
                        float wash = (float)Math.Sin((u + v) * 38f);
                        shade = Math.Max(shade, cover * (wash > -0.35f ? 1f : 0.5f)); // diagonal hatching on the pressed half
                    }
                    float df = wheel.D(u, v);
                    if (mid) shade = Math.Max(shade, Clamp01(0.5f - df * size));
                    // ink is the distance to the nearest line. The body and wheel become outlines
                    // by taking |d| minus half their stroke widths, 0.065 and 0.052, and the
                    // divider and strokes are merged in by min.
                    float ink = Math.Min(Math.Abs(d) - 0.0325f, Field(divider.Shapes, u, v));
                    ink = Math.Min(ink, Math.Abs(df) - 0.026f);
                    ink = Math.Min(ink, Field(strokes.Shapes, u, v));
                    float line = Clamp01(0.5f - ink * size);
                    shade = Math.Max(shade, line);
                    // The rim is a wider, softer ramp 0.04 beyond both the ink and the body,
                    // reaching 0.7 opacity.
                    float rimA = Clamp01(0.5f - (Math.Min(ink, d) - 0.04f) * size * 0.6f) * 0.7f; // dark rim
                    float a = shade + rimA * (1f - shade);
                    // shade/a separates the colour from the composite, so rim-only pixels come out
                    // black. Fully transparent pixels are stored white.
                    float light = a > 0.0001f ? shade / a : 1f;
                    Put(bmp, x, y, light, a);
                }
            return bmp;
        }

        // White shapes with an optional soft glow falling off outside them
        internal static Bitmap RenderMote(Pen pen, int size, float glow)
        {
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Field(pen.Shapes, (x + 0.5f) / size, (y + 0.5f) / size);
                    float line = Clamp01(0.5f - d * size);
                    // The glow falls off exponentially outside the shape, with glow as the decay
                    // length, starting from 0.45. Example: glow 0.05 gives 0.45/e, about 0.166, at
                    // 0.05 units out.
                    float ring = glow > 0f ? (float)Math.Exp(-Math.Max(0f, d) / glow) * 0.45f : 0f;
                    // Colour is always white. Alpha is the line over the glow, capped at 1.
                    Put(bmp, x, y, 1f, Math.Min(1f, line + ring * (1f - line)));
                }
            return bmp;
        }

        /// <summary>
        /// Draws a glyph's shapes as a white mote with a 0.05 glow, without RenderGlyph's margin,
        /// palette or bevel.
        /// </summary>
        internal static Bitmap Mote(G g, int size)
        {
            return RenderMote(Glyph(g), size, 0.05f);
        }

        // Two rings with sixteen rune glyphs between them
        internal static Bitmap RuneRing(int size)
        {
            Pen p = new Pen();
            p.Ring(0.5f, 0.5f, 0.47f, 0.01f);
            p.Ring(0.5f, 0.5f, 0.37f, 0.008f);
            for (int i = 0; i < 16; i++)
            {
                float ang = i * 22.5f;
                // Each rune is drawn in a unit square shrunk to 0.075 and centred at radius 0.42,
                // midway between the rings. It is turned by ang - 90 so its local +v axis points
                // outward.
                p.Push(0.5f + 0.42f * Cos(ang), 0.5f + 0.42f * Sin(ang), ang - 90f, 0.075f);
                // i % 5 cycles through five rune shapes, so the sixteen slots repeat the set three
                // times plus one.
                switch (i % 5)
                {
                    case 0: p.Line(0.4f, 0.1f, 0.4f, 0.9f, 0.14f).Line(0.4f, 0.9f, 0.72f, 0.66f, 0.12f).Line(0.4f, 0.62f, 0.72f, 0.40f, 0.12f); break;
                    case 1: p.Line(0.5f, 0.1f, 0.5f, 0.9f, 0.14f).Line(0.5f, 0.9f, 0.22f, 0.62f, 0.12f).Line(0.5f, 0.90f, 0.78f, 0.62f, 0.12f); break;
                    case 2: p.Line(0.68f, 0.88f, 0.32f, 0.50f, 0.13f).Line(0.32f, 0.50f, 0.68f, 0.12f, 0.13f); break;
                    case 3: p.Line(0.36f, 0.1f, 0.36f, 0.9f, 0.14f).Line(0.36f, 0.50f, 0.70f, 0.74f, 0.12f).Line(0.36f, 0.68f, 0.70f, 0.92f, 0.12f); break;
                    default: p.Line(0.5f, 0.1f, 0.5f, 0.9f, 0.14f).Line(0.5f, 0.42f, 0.22f, 0.80f, 0.12f).Line(0.5f, 0.42f, 0.78f, 0.80f, 0.12f); break;
                }
                p.Pop();
            }
            return RenderMote(p, size, 0.02f);
        }

        // One arc of lightning: a seeded random zigzag along a circle, with a fork off its middle
        internal static Bitmap BoltArc(int size, int seed, float radius)
        {
            // The same seed always gives the same zigzag. The seed is spread by a prime multiplier
            // and offset before seeding.
            System.Random rng = new System.Random(seed * 7919 + 17);
            Pen p = new Pen();
            float span = 70f; // degrees
            float pvx = 0f, pvy = 0f;
            // Ten vertices at even angles across the 70-degree span centred on 0 degrees, about
            // 7.78 degrees apart. The two end vertices get no jitter, so they sit exactly on
            // radius.
            for (int i = 0; i <= 9; i++)
            {
                float a = -span * 0.5f + span * i / 9f;
                // Interior vertices move in or out radially by up to 0.045.
                float jitter = (i == 0 || i == 9) ? 0f : (float)(rng.NextDouble() - 0.5) * 0.09f;
                float r = radius + jitter;
                float vx = 0.5f + r * Cos(a), vy = 0.5f + r * Sin(a);
                // Thickest in the middle, thinning toward both ends
                if (i > 0)
                {
                    // Example widths: segment i=1 gets 0.022*(1 - 0.6*3.5/4.5) + 0.008, about
                    // 0.0197; i=4 or 5 gets about 0.0285; i=9 gets 0.0168.
                    float w = 0.022f * (1f - 0.6f * Math.Abs(i - 4.5f) / 4.5f) + 0.008f;
                    p.Line(pvx, pvy, vx, vy, w);
                    if (i == 4)
                    {
                        // Short tapering fork off the fourth vertex
                        float fx = vx + 0.07f * Cos(a + 30f), fy = vy + 0.07f * Sin(a + 30f);
                        // The fork is 0.07 long, aimed 30 degrees further around than the vertex's
                        // own angle, and tapers from 0.010 to 0.004.
                        p.Line(vx, vy, fx, fy, 0.010f, 0.004f);
                    }
                }
                // Keeps this vertex so the next step can join to it.
                pvx = vx; pvy = vy;
            }
            return RenderMote(p, size, 0.03f);
        }

        // The silhouette of a slot for each style
        private static Shape SlotShape(int style, float scale)
        {
            // scale shrinks the radius and rounding about the centre. For the polygons R is the
            // corner distance, so the octagon's flat sides sit at 0.52*cos(22.5), about 0.48, and
            // the hexagon's at 0.53*cos(30), about 0.46, before scaling.
            switch (style)
            {
                case 1: return new GonS { X = 0.5f, Y = 0.5f, R = 0.52f * scale, N = 8, Rot = 22.5f, Round = 0.03f * scale };
                case 2: return new GonS { X = 0.5f, Y = 0.5f, R = 0.53f * scale, N = 6, Rot = 0f, Round = 0.04f * scale };
                case 3: return new BoxS { X = 0.5f, Y = 0.5f, Hx = 0.46f * scale, Hy = 0.46f * scale, Round = 0.12f * scale };
                default: return new DiscS { X = 0.5f, Y = 0.5f, R = 0.5f * scale };
            }
        }

        internal static Bitmap SlotBack(int style, int size)
        {
            // Draws the filled silhouette at 98 percent size.
            Shape s = SlotShape(style, 0.98f);
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    float d = s.D(u, v);
                    float a = Clamp01(0.5f - d * size);
                    float edge = Clamp01(-d * 6f); // darker near the edge
                    // edge reaches 1 a sixth of a unit inside the outline, so the outer band
                    // darkens to 0.72. Combined with the v term, l runs from about 0.43 to 1.
                    float l = (0.6f + 0.4f * v) * (0.72f + 0.28f * edge);
                    Put(bmp, x, y, l, a);
                }
            return bmp;
        }

        // A ring of the given width along a slot's silhouette
        internal static Bitmap SlotEdge(int style, int size, float width)
        {
            // Shrinks the silhouette by width so the band stays inside the bitmap. For the disc
            // style, a radius of 0.5(1-width) plus half the band width lands exactly at 0.5, the
            // bitmap edge.
            Shape s = SlotShape(style, 1f - width);
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = s.D((x + 0.5f) / size, (y + 0.5f) / size);
                    Put(bmp, x, y, 1f, Clamp01(0.5f - (Math.Abs(d) - width * 0.5f) * size));
                }
            return bmp;
        }

        // The ornate outer frame around a slot, one design per style
        internal static Bitmap SlotFrame(int style, int size)
        {
            Pen p = new Pen();
            switch (style)
            {
                case 0:
                    // apex is the radius of the crowning arc, 0.06 beyond 0.5*SlotInFrame = 0.32,
                    // giving 0.38. The thin ring sits at 0.345.
                    float apex = 0.5f * SlotInFrame + 0.06f;
                    p.Ring(0.5f, 0.5f, 0.5f * SlotInFrame + 0.025f, 0.018f);
                    p.Arc(0.5f, 0.5f, apex, 32f, 148f, 0.05f);
                    // At each end of the 32-to-148-degree arc sits a scroll: a 200-degree curl
                    // turning away from the arc, finished with a disc at its free end.
                    foreach (float ang in new[] { 32f, 148f })
                    {
                        bool left = ang > 90f;
                        float vx = 0.5f + apex * Cos(ang), vy = 0.5f + apex * Sin(ang);
                        float ox = vx + (left ? -0.045f : 0.045f) * Sin(ang) * 0f + Cos(ang) * -0.045f;
                        // The curl's centre sits 0.045 back toward the slot centre from the arc
                        // end.
                        float oy = vy + Sin(ang) * -0.045f;
                        p.Arc(ox, oy, 0.045f, left ? ang : ang - 200f, left ? ang + 200f : ang, 0.04f);
                        p.Disc(ox + Cos(ang + (left ? 200f : -200f)) * 0.045f, oy + Sin(ang + (left ? 200f : -200f)) * 0.045f, 0.022f);
                    }
                    // Five beads along the arc's outside, from 50 to 130 degrees. Their radius of
                    // 0.016 - 0.002|i-2| makes them largest in the middle (0.016) and smallest at
                    // the ends (0.012).
                    for (int i = 0; i < 5; i++)
                    {
                        float a = 50f + i * 20f;
                        p.Disc(0.5f + (apex + 0.045f) * Cos(a), 0.5f + (apex + 0.045f) * Sin(a), 0.016f - 0.002f * Math.Abs(i - 2));
                    }
                    p.Ring(0.5f + 0.47f * Cos(168f), 0.5f + 0.47f * Sin(168f), 0.028f, 0.014f);
                    p.Ring(0.5f + 0.43f * Cos(186f), 0.5f + 0.43f * Sin(186f), 0.018f, 0.011f);
                    p.Ring(0.5f + 0.47f * Cos(12f), 0.5f + 0.47f * Sin(12f), 0.022f, 0.012f);
                    break;
                case 1: // double octagon outline with studs and two bolts
                    // The first outline's R is 0.52*0.64 + 0.04, about 0.373. The second, thinner
                    // outline sits 0.04 further out.
                    p.Shapes.Add(new GonOutline(new GonS { X = 0.5f, Y = 0.5f, R = 0.52f * SlotInFrame + 0.04f, N = 8, Rot = 22.5f, Round = 0.01f }, 0.026f));
                    p.Shapes.Add(new GonOutline(new GonS { X = 0.5f, Y = 0.5f, R = 0.52f * SlotInFrame + 0.08f, N = 8, Rot = 22.5f, Round = 0.01f }, 0.010f));
                    for (int i = 0; i < 8; i++) // studs at the corners
                    {
                        float a = 22.5f + i * 45f;
                        p.Disc(0.5f + (0.52f * SlotInFrame + 0.04f) * Cos(a), 0.5f + (0.52f * SlotInFrame + 0.04f) * Sin(a), 0.020f);
                    }
                    foreach (float ang in new[] { 135f, 45f }) // a bolt and a small cross at each of two corners
                    {
                        // Each bolt is two triangles, laid out like Bolt's, in a unit square
                        // placed at radius 0.52, scaled to 0.36 and turned so its local +v axis
                        // points along ang.
                        p.Push(0.5f + 0.52f * Cos(ang), 0.5f + 0.52f * Sin(ang), ang - 90f, 0.36f);
                        p.Tri(0.62f, 0.98f, 0.26f, 0.44f, 0.55f, 0.47f);
                        p.Tri(0.45f, 0.55f, 0.74f, 0.53f, 0.36f, 0.02f);
                        p.Pop();
                        // The small cross sits further out, at radius 0.69.
                        float cx = 0.5f + 0.69f * Cos(ang), cy = 0.5f + 0.69f * Sin(ang);
                        p.Line(cx - 0.03f, cy, cx + 0.03f, cy, 0.012f);
                        p.Line(cx, cy - 0.03f, cx, cy + 0.03f, 0.012f);
                    }
                    break;
                case 2: // hexagon outline
                    p.Shapes.Add(new GonOutline(new GonS { X = 0.5f, Y = 0.5f, R = 0.53f * SlotInFrame + 0.04f, N = 6, Rot = 0f, Round = 0.02f }, 0.024f));
                    foreach (float ang in new[] { 90f, 30f, 150f, 210f, 330f }) // leaf pairs at five corners
                    {
                        // px is 0.389, 0.01 beyond the hexagon outline's 0.379. The pair at 90
                        // degrees is drawn 1.35 times larger than the others, which use 0.95.
                        float px = 0.53f * SlotInFrame + 0.05f, cx = 0.5f + px * Cos(ang), cy = 0.5f + px * Sin(ang);
                        float tipx = 0.05f * (ang == 90f ? 1.35f : 0.95f);
                        // Two ellipses splay 40 degrees either side of the corner direction. Each
                        // is centred tipx out along its own angle so the leaves grow from the
                        // corner, and a disc covers their join.
                        p.Ell(cx + tipx * Cos(ang + 40f), cy + tipx * Sin(ang + 40f),
                            0.055f * (ang == 90f ? 1.35f : 0.95f), 0.022f * (ang == 90f ? 1.35f : 0.95f), ang + 40f);
                        p.Ell(cx + tipx * Cos(ang - 40f), cy + tipx * Sin(ang - 40f),
                            0.055f * (ang == 90f ? 1.35f : 0.95f), 0.022f * (ang == 90f ? 1.35f : 0.95f), ang - 40f);
                        p.Disc(cx, cy, 0.016f * (ang == 90f ? 1.35f : 0.95f) + 0.004f);
                    }
                    break;
                default: // rounded square outline
                    // Half-extent 0.46*0.64 + 0.04, about 0.334, around the slot's rounded square,
                    // with a band 0.026 wide.
                    p.Shapes.Add(new BoxOutline(new BoxS { X = 0.5f, Y = 0.5f, Hx = 0.46f * SlotInFrame + 0.04f, Hy = 0.46f * SlotInFrame + 0.04f, Round = 0.08f }, 0.026f));
                    for (int i = 0; i < 4; i++) // studs at the diagonals
                    {
                        float a = 45f + i * 90f, px = 0.46f * SlotInFrame + 0.035f;
                        // Studs sit at 1.3 times 0.329, about 0.43 along each diagonal, close to
                        // the outline's rounded corners.
                        p.Disc(0.5f + px * 1.3f * Cos(a), 0.5f + px * 1.3f * Sin(a), 0.022f);
                    }
                    for (int i = 0; i < 3; i++) // three small plates along one side
                        p.Box(0.42f + i * 0.08f, 0.5f + 0.46f * SlotInFrame + 0.08f, 0.022f, 0.028f, 0.005f);
                    break;
            }
            // All four designs share the same metal shading.
            return Metal(p, size);
        }

        // Renders shapes as bevelled metal, lighter toward the bottom, with a dark rim
        private static Bitmap Metal(Pen p, int size)
        {
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    float d = Field(p.Shapes, u, v);
                    float fill = Clamp01(0.5f - d * size);
                    // The dark rim is half as steep as the fill ramp, centred 0.012 units outside
                    // the shape and capped at 0.55 opacity.
                    float rimA = Clamp01(0.5f - (d - 0.012f) * size * 0.5f) * 0.55f;
                    float a = fill + rimA * (1f - fill);
                    // The base light rises with v from 0.7 to 1, and the bevel adds up to 0.35
                    // either way on the shape's edges.
                    float light = 0.7f + 0.3f * v;
                    if (fill > 0f) light += Bevel(p.Shapes, u, v, d, size) * 0.35f;
                    // As in RenderGlyph, the grey is un-premultiplied so rim-only pixels are
                    // black, and transparent pixels store white.
                    float l = a > 0.0001f ? fill * Clamp01(light) / a : 1f;
                    Put(bmp, x, y, l, a);
                }
            return bmp;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        /// <summary>
        /// Combines shapes in list order, starting from 1e9, far outside. A normal shape unions
        /// with min; a Cut shape subtracts with max(d, -s), carving only from what has already been
        /// accumulated. Example: a disc then a cut disc gives a crescent, but in the reverse order
        /// the cut acts on nothing and only the second disc remains. An empty list returns 1e9.
        /// </summary>
        internal static float Field(List<Shape> shapes, float x, float y)
        {
            float d = 1e9f;
            for (int i = 0; i < shapes.Count; i++)
            {
                float s = shapes[i].D(x, y);
                d = shapes[i].Cut ? Math.Max(d, -s) : Math.Min(d, s);
            }
            return d;
        }

        /// <summary>
        /// A shaded dome filling the bitmap: a circle of radius 0.5, brighter with dy and darkened
        /// toward its rim.
        /// </summary>
        internal static Bitmap Disc(int size)
        {
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = ((x + 0.5f) / size) - 0.5f, dy = ((y + 0.5f) / size) - 0.5f;
                    float r = (float)Math.Sqrt(dx * dx + dy * dy);
                    // (0.5 - r)*size - 0.5 puts the antialiased edge inside radius 0.5. Alpha is 0
                    // half a pixel in and reaches 1 one and a half pixels in, so the outermost
                    // pixels stay clear.
                    float a = Clamp01(((0.5f - r) * size) + 0.5f - 1f);
                    // The rim factor (r/0.5)^6 barely acts until near the edge: it leaves light at
                    // 0.995 at r = 0.25 and cuts it to 0.7 at r = 0.5.
                    float l = (0.62f + 0.38f * Clamp01(dy + 0.5f)) * (1f - 0.3f * (float)Math.Pow(r / 0.5f, 6)); // dome light + rim shadow
                    Put(bmp, x, y, l, a);
                }
            return bmp;
        }

        /// <summary>
        /// An alpha-only ring between radii inner and outer, as fractions of the bitmap width. The
        /// outer edge is inset like Disc's, and the inner edge ramps half a pixel either side of
        /// inner. The product of the two ramps shows nothing when inner is not below outer.
        /// </summary>
        internal static Bitmap Ring(int size, float inner, float outer)
        {
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = ((x + 0.5f) / size) - 0.5f, dy = ((y + 0.5f) / size) - 0.5f;
                    float r = (float)Math.Sqrt(dx * dx + dy * dy);
                    float a = Clamp01(((outer - r) * size) + 0.5f - 1f) * Clamp01(((r - inner) * size) + 0.5f);
                    Put(bmp, x, y, 1f, a);
                }
            return bmp;
        }

        internal static Bitmap Glow(int size)
        {
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = ((x + 0.5f) / size) - 0.5f, dy = ((y + 0.5f) / size) - 0.5f;
                    // t is the distance from the centre as a fraction of the half-width, clamped
                    // so corners beyond radius 0.5 get zero.
                    float t = Clamp01((float)Math.Sqrt(dx * dx + dy * dy) / 0.5f);
                    // f becomes (1-t)^2, so alpha = 0.4(1-t)^4 + 0.6(1-t)^3: 1 at the centre and
                    // about 0.1 at t = 0.5.
                    float f = (1f - t); f = f * f;
                    Put(bmp, x, y, 1f, f * f * 0.4f + f * 0.6f * (1f - t)); // tight core + soft skirt
                }
            return bmp;
        }

        /// <summary>
        /// Works in pixel units: radius is the corner radius in pixels, and the rounded square
        /// fills the whole bitmap.
        /// </summary>
        internal static Bitmap Panel(int size, float radius)
        {
            Bitmap bmp = new Bitmap(size, size);
            float c = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float qx = Math.Abs((x + 0.5f) - c) - (c - radius), qy = Math.Abs((y + 0.5f) - c) - (c - radius);
                    // outside is the rounded-box distance in pixels from the pixel centre, with
                    // half-extent c (the full bitmap), the same formula as BoxS.
                    float outside = (float)Math.Sqrt(Math.Max(qx, 0) * Math.Max(qx, 0) + Math.Max(qy, 0) * Math.Max(qy, 0)) + Math.Min(Math.Max(qx, qy), 0) - radius;
                    // Alpha equals -outside clamped to 0..1. It ramps from 0 at the box edge to 1
                    // one pixel inside, so the outermost pixels, whose centres lie half a pixel
                    // in, get 0.5.
                    float a = Clamp01((0.5f - outside) - 0.5f);
                    float edge = Clamp01((0.5f - Math.Abs(outside + 1.5f))); // faint brighter rim near the boundary
                    // Light rises from 0.8 to about 1 with y, and the rim adds up to 0.6 before
                    // the Math.Min cap.
                    float l = 0.8f + 0.2f * (y / (float)size) + edge * 0.6f;
                    Put(bmp, x, y, Math.Min(1f, l), a);
                }
            return bmp;
        }

        /// <summary>
        /// A band width pixels wide just inside Panel's outline. It is centred where outside =
        /// -(width/2 + 0.5), so its edges lie at -0.5 and -(width + 0.5), and the outermost pixels
        /// get half alpha, matching Panel's border.
        /// </summary>
        internal static Bitmap PanelEdge(int size, float radius, float width)
        {
            Bitmap bmp = new Bitmap(size, size);
            float c = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float qx = Math.Abs((x + 0.5f) - c) - (c - radius), qy = Math.Abs((y + 0.5f) - c) - (c - radius);
                    float outside = (float)Math.Sqrt(Math.Max(qx, 0) * Math.Max(qx, 0) + Math.Max(qy, 0) * Math.Max(qy, 0)) + Math.Min(Math.Max(qx, qy), 0) - radius;
                    float d = Math.Abs(outside + width * 0.5f + 0.5f) - width * 0.5f;
                    Put(bmp, x, y, 1f, Clamp01(0.5f - d));
                }
            return bmp;
        }

        /// <summary>
        /// The round frame drawn as a main band at radius 0.415 and a fine inner line, plus one
        /// ornament set per style. All of it is shaded by direction around the centre rather than
        /// by Metal's gradient along v.
        /// </summary>
        internal static Bitmap Frame(int size, int style)
        {
            Pen p = new Pen();
            p.Ring(0.5f, 0.5f, 0.415f, 0.05f); // the main band
            p.Ring(0.5f, 0.5f, 0.365f, 0.014f); // inner fine line
            switch (style)
            {
                case 0: // four bosses, with small studs between them
                    // 24 positions 15 degrees apart, skipping every sixth (i = 0, 6, 12, 18). This
                    // leaves gaps at 90, 180, 270 and 360 degrees, exactly where the four bosses
                    // go.
                    for (int i = 0; i < 24; i++)
                        if (i % 6 != 0)
                        {
                            float a = i * 15f + 90f, rr = 0.462f;
                            p.Disc(0.5f + rr * Cos(a), 0.5f + rr * Sin(a), 0.017f);
                        }
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * 90f + 90f, rr = 0.455f;
                        // Each boss is an arc and a disc drawn in a 0.12-scale unit square, turned
                        // so its local +v axis points outward.
                        p.Push(0.5f + rr * Cos(a), 0.5f + rr * Sin(a), a - 90f, 0.12f);
                        p.Arc(0.5f, 0.42f, 0.28f, 0f, 200f, 0.16f);
                        p.Disc(0.22f, 0.36f, 0.100f);
                        p.Pop();
                    }
                    break;
                case 1: // pointed plates with small diamonds between them
                    for (int i = 0; i < 8; i++)
                    {
                        // Each plate is a thin triangle with two base corners 4 degrees either
                        // side of a at radius 0.43 and its tip at radius 0.5, the bitmap edge.
                        float a = i * 45f + 90f, spread = 4f;
                        float c1x = Cos(a - spread), s1x = Sin(a - spread), c2x = Cos(a + spread), s2x = Sin(a + spread);
                        p.Tri(0.5f + 0.43f * c1x, 0.5f + 0.43f * s1x, 0.5f + 0.43f * c2x, 0.5f + 0.43f * s2x, 0.5f + 0.5f * Cos(a), 0.5f + 0.5f * Sin(a));
                        // Diamonds sit 22.5 degrees on, halfway between plates, on the band at
                        // 0.415, as boxes turned a further 45 degrees. The smaller cut box removes
                        // its hole from the diamond and from the band under it, since a cut
                        // subtracts everything drawn so far.
                        float fa = a + 22.5f;
                        p.Box(0.5f + 0.415f * Cos(fa), 0.5f + 0.415f * Sin(fa), 0.022f, 0.022f, 0.004f, fa + 45f);
                        p.Cut().Box(0.5f + 0.415f * Cos(fa), 0.5f + 0.415f * Sin(fa), 0.008f, 0.008f, 0f, fa + 45f);
                    }
                    break;
                case 2: // alternating leaves with a few dots
                    for (int i = 0; i < 18; i++)
                    {
                        // 18 leaves 20 degrees apart, laid along the tangent (a + 90) and tilted
                        // 30 degrees alternately each way. Every third leaf gets a dot 10 degrees
                        // on, at radius 0.47.
                        float a = i * 20f + 90f, rr = 0.462f, spin = i % 2 == 0 ? 30f : -30f;
                        p.Ell(0.5f + rr * Cos(a), 0.5f + rr * Sin(a), 0.040f, 0.016f, a + 90f + spin);
                        if (i % 3 == 0)
                            p.Disc(0.5f + 0.47f * Cos(a + 10f), 0.5f + 0.47f * Sin(a + 10f), 0.012f);
                    }
                    break;
                default: // sixteen small blocks around the band
                    for (int i = 0; i < 16; i++)
                    {
                        // Blocks every 22.5 degrees, each rotated by its own angle so its longer
                        // axis (0.028 half-extent) runs radially.
                        float a = i * 22.5f;
                        p.Box(0.5f + 0.455f * Cos(a), 0.5f + 0.455f * Sin(a), 0.028f, 0.022f, 0.006f, a);
                    }
                    break;
            }
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    float d = Field(p.Shapes, u, v);
                    float fill = Clamp01(0.5f - d * size);
                    // The same rim as Metal: half as steep as the fill, centred 0.012 out and
                    // capped at 0.55.
                    float rimA = Clamp01(0.5f - (d - 0.012f) * size * 0.5f) * 0.55f;
                    float a = fill + rimA * (1f - fill);
                    // Light by direction around the centre, plus a bright line along the shape edges
                    float ang = (float)(Math.Atan2(v - 0.5f, u - 0.5f) * 180.0 / Math.PI);
                    // Light peaks at 1 for pixels in the direction of 125 degrees from the centre
                    // and falls to 0.68 on the opposite side, at 305.
                    float light = 0.68f + 0.32f * (0.5f + 0.5f * Cos(ang - 125f));
                    // A highlight centred 0.006 units inside each outline. The clamped term peaks
                    // at 0.5, so it adds at most 0.125.
                    light += Clamp01(0.5f - Math.Abs(d + 0.006f) * size) * 0.25f;
                    float l = a > 0.0001f ? fill * Math.Min(1f, light) / a : 1f;
                    Put(bmp, x, y, l, a);
                }
            return bmp;
        }

        /// <summary>
        /// A single arc stroke centred on 90 degrees and spanning span degrees, as an alpha-only
        /// bitmap. Example: span 60 draws from 60 to 120.
        /// </summary>
        internal static Bitmap Segment(int size, float radius, float width, float span)
        {
            Pen p = new Pen();
            p.Arc(0.5f, 0.5f, radius, 90f - span * 0.5f, 90f + span * 0.5f, width);
            Bitmap bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Field(p.Shapes, (x + 0.5f) / size, (y + 0.5f) / size);
                    Put(bmp, x, y, 1f, Clamp01(0.5f - d * size));
                }
            return bmp;
        }

        /// <summary>
        /// Writes one grey pixel: the same light value into R, G and B, plus alpha. Every renderer
        /// except RenderGlyph writes through here.
        /// </summary>
        private static void Put(Bitmap bmp, int x, int y, float light, float alpha)
        {
            int i = (y * bmp.W + x) * 4;
            bmp.Px[i] = light;
            bmp.Px[i + 1] = light;
            bmp.Px[i + 2] = light;
            bmp.Px[i + 3] = alpha;
        }

        /// <summary>
        /// Result of Pack: the atlas image plus, for each key, its rectangle as {x, y, width,
        /// height} in pixels, with y counted in rows of Px from index 0.
        /// </summary>
        internal sealed class Sheet
        {
            public Bitmap Image;
            public readonly Dictionary<string, int[]> Rects = new Dictionary<string, int[]>();
        }

        // Shelf pack, tallest first, keeping `pad` blank pixels around every item
        internal static Sheet Pack(List<KeyValuePair<string, Bitmap>> items, int width, int pad)
        {
            // Sorts a copy, so the caller's list keeps its order. List.Sort is not stable, so
            // items of equal height may come out in any order.
            List<KeyValuePair<string, Bitmap>> sorted = new List<KeyValuePair<string, Bitmap>>(items);
            sorted.Sort((a, b) => b.Value.H.CompareTo(a.Value.H));
            Sheet sheet = new Sheet();
            // x and y are the next free position, and shelfH is the tallest item on the current
            // shelf, which sets where the next shelf starts.
            int x = pad, y = pad, shelfH = 0;
            foreach (KeyValuePair<string, Bitmap> kv in sorted)
            {
                Bitmap b = kv.Value;
                // When the next item would run past the width with pad kept on the right, a new
                // shelf starts below the tallest item of the current one, plus pad.
                if (x + b.W + pad > width) { x = pad; y += shelfH + pad; shelfH = 0; }
                // Keys are expected to be unique. A repeated key replaces the earlier rectangle,
                // and both bitmaps are then copied into the later one.
                sheet.Rects[kv.Key] = new[] { x, y, b.W, b.H };
                x += b.W + pad;
                shelfH = Math.Max(shelfH, b.H);
            }
            // Height is the last shelf's bottom plus pad, rounded up to a multiple of 4. Example:
            // y 130, shelfH 64 and pad 2 give 196, already a multiple; 197 would become 200.
            int height = (y + shelfH + pad + 3) / 4 * 4; // rounded up to a multiple of 4
            Bitmap img = new Bitmap(width, height);
            foreach (KeyValuePair<string, Bitmap> kv in sorted)
            {
                Bitmap b = kv.Value;
                int[] r = sheet.Rects[kv.Key];
                for (int yy = 0; yy < b.H; yy++)
                    Array.Copy(b.Px, yy * b.W * 4, img.Px, ((r[1] + yy) * width + r[0]) * 4, b.W * 4);
            }
            sheet.Image = img;
            return sheet;
        }

        private static float Clamp01(float v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        /// <summary>
        /// Angles throughout this class are in degrees; these helpers convert them to radians.
        /// </summary>
        private static float Cos(float deg)
        {
            return (float)Math.Cos(deg * Math.PI / 180.0);
        }

        private static float Sin(float deg)
        {
            return (float)Math.Sin(deg * Math.PI / 180.0);
        }

        private static float Tan(float deg)
        {
            return (float)Math.Tan(deg * Math.PI / 180.0);
        }

        private static float Distance(float ax, float ay, float bx, float by)
        {
            float dx = ax - bx, dy = ay - by;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
