using System;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Lightning striking the arena, drawn as bare lightning lines. Two gate mouths each draw a jagged bolt
    /// toward a shared meeting point, which becomes the trunk down into the strike spot, side forks branch off
    /// it, and it resolves in one bright flash. The renderers are plain lines under THIS parent, so when it is
    /// destroyed at the end of its life nothing of it remains.
    /// </summary>
    internal class SkyBolt : MonoBehaviour
    {
        private static readonly Color Glow = new Color(0.5f, 0.8f, 1f, 1f);

        private const float Grow = 0.10f;
        private const float Life = 0.8f;
        private const int TrunkPoints = 30;
        private const int ForkPoints = 10;
        private const int SidePoints = 8;
        private const int Sides = 6;

        private Vector3[] from;
        private Vector3[] to;
        private float[] startsAt;
        private float[] glowWidth;
        private float[] coreWidth;
        private float[] jitter;
        private bool[] pinned;
        private int[] points;

        private LineRenderer[] glow;
        private LineRenderer[] core;
        private Light flashTop;
        private Light flashGround;
        private float age;
        private float nextJag;
        private Vector3 meet;
        private Vector3 ground;
        private Vector3[][] paths;

        public static void Spawn(Vector3 mouthA, Vector3 mouthB, Vector3 ground)
        {
            GameObject g = new GameObject("lad_sky_bolt");
            g.transform.position = (mouthA + mouthB) * 0.5f;
            g.AddComponent<SkyBolt>().Set(mouthA, mouthB, ground);
        }

        private void Set(Vector3 a, Vector3 b, Vector3 hit)
        {
            ground = hit;
            Vector3 mid = (a + b) * 0.5f;
            Vector3 dir = (hit - mid).normalized;
            // Both gate bolts run to a common point just under the sky, so the two columns visibly meet
            // before striking instead of each ending at its own gate.
            meet = mid + dir * 2.5f;

            // Must equal 3 + Sides: two gate bolts, the trunk, then one slot per fork.
            const int nSeg = 9;
            from = new Vector3[nSeg];
            to = new Vector3[nSeg];
            startsAt = new float[nSeg];
            glowWidth = new float[nSeg];
            coreWidth = new float[nSeg];
            jitter = new float[nSeg];
            pinned = new bool[nSeg];
            points = new int[nSeg];

            from[0] = a;
            to[0] = meet;
            from[1] = b;
            to[1] = meet;
            from[2] = meet;
            to[2] = hit;
            for (int i = 0; i < 3; i++)
            {
                bool trunk = i == 2;
                points[i] = trunk ? TrunkPoints : ForkPoints;
                glowWidth[i] = trunk ? 2.4f : 0.9f;
                coreWidth[i] = trunk ? 0.55f : 0.20f;
                jitter[i] = trunk ? 0.045f : 0.12f;
                pinned[i] = true;
                // The trunk starts 0.03 s after the gate bolts.
                startsAt[i] = trunk ? Grow * 0.3f : 0f;
            }
            // Forks branch off the trunk and wander sideways before reaching the ground
            Vector3 lateral = Vector3.Cross(dir, Vector3.up);
            // A strike straight down makes the cross product near zero, so the fallback axis is
            // used.
            lateral = (lateral.sqrMagnitude > 0.0001f ? lateral : Vector3.right).normalized;
            for (int i = 0; i < Sides; i++)
            {
                int k = 3 + i;
                float start = UnityEngine.Random.Range(0.15f, 0.85f);
                from[k] = Vector3.Lerp(meet, hit, start);
                Vector3 away = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), dir) * lateral;
                Vector3 aim = (dir + away * UnityEngine.Random.Range(0.6f, 1.3f)).normalized;
                to[k] = from[k] + aim * UnityEngine.Random.Range(4f, 11f);
                points[k] = SidePoints;
                glowWidth[k] = 0.7f;
                coreWidth[k] = 0.14f;
                jitter[k] = 0.14f;
                pinned[k] = false;
                // A fork starts as the trunk head passes it, e.g. start 0.5 gives 0.08 s, while
                // the trunk head reaches halfway at 0.065 s.
                startsAt[k] = Grow * 0.3f + Grow * start;
            }

            glow = new LineRenderer[points.Length];
            core = new LineRenderer[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                glow[i] = Combat.CreateLine(transform, "glow", points[i]);
                core[i] = Combat.CreateLine(transform, "core", points[i]);
                // Pinned segments taper to about half width; forks thin almost to nothing.
                if (glow[i] != null) { glow[i].startWidth = glowWidth[i]; glow[i].endWidth = pinned[i] ? glowWidth[i] * 0.55f : 0.04f; }
                if (core[i] != null) { core[i].startWidth = coreWidth[i]; core[i].endWidth = pinned[i] ? coreWidth[i] * 0.6f : 0.01f; }
            }

            flashTop = Flash(meet, 16f);
            flashGround = Flash(hit + Vector3.up * 2f, 45f);
            // The strike begins over the gates and the impact booms after it.
            RuneSound.Play(NorseDemigods.Resources.SfxLightningStart, meet, 0.60f, pitch: 0.85f, range: 90f);
            RuneSound.Play(NorseDemigods.Resources.SfxThunder, hit, 0.75f, pitch: 0.90f, range: 300f);
            RuneSound.Play(NorseDemigods.Resources.SfxThunder, hit, 0.75f, pitch: 0.90f, range: 300f);
            // A deliberate handful of bare-lightning spurs around the trunk footprint
            for (int i = 0; i < 7; i++)
            {
                // Seven spurs about 51° apart, each shifted by up to 20°.
                Vector3 away = Quaternion.Euler(0f, i * 360f / 7f + UnityEngine.Random.Range(-20f, 20f), 0f) * Vector3.forward;
                GoatBolt.Spawn(hit + Vector3.up * 0.2f, (away + Vector3.up * UnityEngine.Random.Range(-0.05f, 0.3f)).normalized,
                    UnityEngine.Random.Range(2f, 4.5f), faint: true, quiet: true);
            }

            // Pre-drawn jag paths, re-rolled every 45 ms so the line visibly flickers
            Jag();
            // Draws once now so the bolt is visible before its first Update.
            Show();
        }

        private Light Flash(Vector3 at, float range)
        {
            GameObject go = new GameObject("flash");
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = Glow;
            l.range = range;
            l.shadows = LightShadows.None;
            return l;
        }

        private void Jag()
        {
            if (paths == null)
                paths = new Vector3[from.Length][];
            for (int seg = 0; seg < from.Length; seg++)
            {
                int n = points[seg];
                // Path arrays are allocated once and overwritten on every re-roll.
                Vector3[] path = paths[seg] ?? (paths[seg] = new Vector3[n]);
                Vector3 span = to[seg] - from[seg];
                float length = span.magnitude;
                Vector3 axis = span / Mathf.Max(0.0001f, length);
                // An almost vertical axis uses forward as the reference, so the cross product
                // stays nonzero.
                Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                Vector3 v = Vector3.Cross(u, axis);
                // The offset random-walks around the straight path: each node's deviation is the previous
                // one's plus a random step, damped, so neighbouring nodes stay correlated and the flicker is
                // a meander rather than independent shake. Pinned segments settle to zero at both ends,
                // free forks only at their start.
                Vector2 deviation = Vector2.zero;
                for (int i = 0; i < n; i++)
                {
                    // Needs at least two points per segment, or the division yields NaN.
                    float cover = i / (n - 1f);
                    deviation += UnityEngine.Random.insideUnitCircle * 0.9f;
                    deviation *= 0.8f;
                    float settle = pinned[seg] ? Mathf.Sin(cover * Mathf.PI) : Mathf.Sqrt(cover);
                    // Offset scales with segment length, e.g. a 40 m trunk at jitter 0.045 moves
                    // 1.8 m per unit of deviation.
                    Vector2 o = (i == 0 ? Vector2.zero : deviation) * length * jitter[seg] * settle;
                    path[i] = from[seg] + span * cover + u * o.x + v * o.y;
                }
            }
            nextJag = age + 0.045f;
        }

        private void Show()
        {
            float alpha;
            if (age < Grow) alpha = 1f;
            else
            {
                // k runs from 0 after Grow to 1 at Life.
                float k = (age - Grow) / (Life - Grow);
                // Fades with a power curve and a random 60–100 % flicker each frame.
                alpha = Mathf.Pow(1f - k, 0.7f) * (0.6f + 0.4f * UnityEngine.Random.value);
                // The plasma channel flickers while it burns: a brief re-flare partway through its life
                if (Mathf.Abs(age - 0.32f) < 0.04f || Mathf.Abs(age - 0.50f) < 0.03f)
                    alpha = Mathf.Min(1f, alpha + 0.6f);
            }

            // The discharge ADVANCES: each segment's head runs down its own path after its start time, so
            // the strike drops out of the sky instead of the whole net popping in.
            for (int seg = 0; seg < from.Length; seg++)
            {
                // Head travel time per segment: gate bolts 0.03 s, trunk 0.07 s, forks 0.04 s.
                float head = Mathf.Clamp01((age - startsAt[seg]) / (seg < 2 ? 0.03f : seg == 2 ? 0.07f : 0.04f));
                int n = points[seg];
                float reach = head * (n - 1);
                for (int i = 0; i < n; i++)
                {
                    // Points past the head collapse onto it, so the unreached part has zero
                    // length; before the start time every point sits at the segment's origin.
                    Vector3 p = i <= reach ? paths[seg][i]
                        : Vector3.Lerp(paths[seg][Mathf.FloorToInt(reach)], paths[seg][Mathf.Min(n - 1, Mathf.FloorToInt(reach) + 1)], reach - Mathf.Floor(reach));
                    glow[seg]?.SetPosition(i, p);
                    core[seg]?.SetPosition(i, p);
                }
                float a = head > 0f ? alpha : 0f;
                if (glow[seg] != null) { glow[seg].startColor = new Color(Glow.r, Glow.g, Glow.b, a * 0.45f); glow[seg].endColor = new Color(Glow.r, Glow.g, Glow.b, a * (pinned[seg] ? 0.4f : 0f)); }
                // For forks, the core ends at 0.10 of its alpha.
                if (core[seg] != null) { core[seg].startColor = new Color(1f, 1f, 1f, a); core[seg].endColor = new Color(0.9f, 0.96f, 1f, a * (pinned[seg] ? 0.9f : 0.10f)); }
            }
            flashTop.intensity = 5f * alpha;
            // The impact flash waits for the trunk to land, so the hit reads as the tail end of the fall
            flashGround.intensity = age < Grow ? 0f : 9f * alpha;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Returning here keeps Show from running on a destroyed bolt.
            if (age > Life) { Destroy(gameObject); return; }
            if (age >= nextJag) Jag();
            Show();
        }
    }
}
