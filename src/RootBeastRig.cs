using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Poses the creature's thirteen nodes from its walk, its two attacks (Slam and Sweep) and how far it has
    /// risen or sunk.
    /// </summary>
    internal class RootBeastRig
    {
        public const int AttackNone = 0;
        public const int AttackSlam = 1;
        public const int AttackSweep = 2;

        /// <summary>
        /// Times in seconds of AttackT. Each Hit is where the wind-up has fully handed over to the
        /// strike. Past each Time both weights are 0, so the attack adds nothing.
        /// </summary>
        public const float SlamTime = 2.4f;
        public const float SlamHit = 1.5f;
        public const float SweepTime = 1.9f;
        public const float SweepHit = 1.1f;

        public const float RiseTime = 1.6f;

        /// <summary>Running time, in seconds, driving the idle motion.</summary>
        public float Time;
        /// <summary>0 standing still to 1 at full pace.</summary>
        public float Walk;
        /// <summary>How far through a stride it is, in radians.</summary>
        public float Stride;

        /// <summary>
        /// Any value other than AttackSlam or AttackSweep poses no attack.
        /// </summary>
        public int Attack;
        /// <summary>Seconds into the current attack.</summary>
        public float AttackT;

        /// <summary>1 once it has risen fully, 0 while buried.</summary>
        public float Rise = 1f;

        public readonly Turn[] Local = new Turn[13];

        /// <summary>0 standing, 1 sunk fully into the ground.</summary>
        public float Sink;
        /// <summary>Translation of the root, relative to its height at rest.</summary>
        public Vector3 RootShift;

        /// <summary>
        /// Where any one leg is in the stride, 0 to 1 — alternate legs stand half a cycle apart. Kept
        /// separate from Stride itself because that one keeps counting upwards and would lose its precision.
        /// </summary>
        public float LegPhase(int leg)
        {
            // Example: Stride 3π gives c 1.5, so leg 0 is at 0.5 and leg 1 at 0. Any leg other
            // than 0 takes the half-cycle offset.
            float c = Stride / (2f * Mathf.PI) + (leg == 0 ? 0f : 0.5f);
            return c - Mathf.Floor(c);
        }

        private static float Smooth(float a, float b, float t)
        {
            // Cubic ease: 0 at or below a, 1 at or above b. The value of a must differ from b.
            // Smooth(0, 0.8, 0.4) is 0.5.
            t = Mathf.Clamp01((t - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>All of the turns and the root move that make the creature what it is.</summary>
        public void Solve()
        {
            // These are made new each call, so nothing from the last pose carries over. Every
            // section below adds to them. Node 0 is never given an angle.
            float[] y = new float[13];
            float[] p = new float[13];
            float[] r = new float[13];
            float breathe = Mathf.Sin(Time * 0.9f);

            // Standing: a slow breathing sway.
            y[1] = 4f + 2.5f * breathe;
            y[2] = -3f * breathe;
            p[2] = 6f * Mathf.Sin(Time * 0.37f);
            r[3] = -6f - 2f * breathe;
            r[6] = 6f + 2f * breathe;
            y[4] = y[7] = -6f;

            Vector3 shift = Vector3.zero;
            float towards;
            float settle;

            // How far over the creature leans as its feet move, taken over both legs.
            float lean = 0f;
            // At Walk 0 the whole gait is skipped and lean stays 0.
            if (Walk > 0f)
            {
                // Each leg lifts, swings forward and comes down, the pair half a cycle apart.
                for (int i = 0; i < 2; i++)
                {
                    float phase = LegPhase(i);
                    int thigh = i == 0 ? 9 : 11;
                    int shin = i == 0 ? 10 : 12;
                    float swing;
                    float lift;
                    if (phase < 0.5f)
                    {
                        // In the air.
                        float q = phase / 0.5f;
                        swing = Mathf.Lerp(18f, -24f, Smooth(0f, 0.8f, q));
                        // Lift climbs on a quarter sine to 1 at q 0.72, then falls as 1 minus a
                        // square to 0 at q 1. For example, q 0.86 gives 0.75.
                        lift = q < 0.72f
                            ? Mathf.Sin(q / 0.72f * Mathf.PI * 0.5f)
                            : 1f - (q - 0.72f) / 0.28f * ((q - 0.72f) / 0.28f);
                        lift = Mathf.Clamp01(lift);
                    }
                    else
                    {
                        // Planted, carrying the body over it.
                        float q = (phase - 0.5f) / 0.5f;
                        // Runs back from -24 to 18, the values the air half ends and starts at, so
                        // the thigh doesn't jump at phase 0.5 or at the wrap to 0.
                        swing = Mathf.Lerp(-24f, 18f, q);
                        lift = 0f;
                        float back = q / 0.6f;
                        if (back < 1f)
                        {
                            // A bump over the first 60% of the stance: it rises on a half cosine
                            // to 1 at back 0.35, then returns to 0 at back 1. Max keeps whichever
                            // leg leans more, not their sum.
                            lean = Mathf.Max(lean, back < 0.35f
                                ? 0.5f - 0.5f * Mathf.Cos(back / 0.35f * Mathf.PI)
                                : 0.5f + 0.5f * Mathf.Cos((back - 0.35f) / 0.65f * Mathf.PI));
                        }
                    }
                    y[thigh] += (swing - 32f * lift) * Walk;
                    y[shin] += 50f * lift * Walk;
                    // Each leg tips the body 2.5·Walk its own way while planted, so with both legs
                    // down the two cancel.
                    r[1] += (i == 0 ? -1f : 1f) * 5f * (1f - lift) * Walk * 0.5f;
                }

                float side = Mathf.Sin(Stride);
                float counter = Mathf.Cos(Stride);
                y[3] += 18f * side * Walk;
                y[6] += -18f * side * Walk;
                r[3] += (-4f - 4f * counter) * Walk;
                r[6] += (4f - 4f * counter) * Walk;
                y[4] += (-10f - 10f * Mathf.Sin(Stride + 0.9f)) * Walk;
                y[7] += (-10f + 10f * Mathf.Sin(Stride + 0.9f)) * Walk;
                y[5] += 12f * Mathf.Sin(Stride + 1.6f) * Walk;
                y[8] += -12f * Mathf.Sin(Stride + 1.6f) * Walk;
                p[5] += 8f * Mathf.Sin(Time * 1.3f) * Walk;
                p[8] += -8f * Mathf.Sin(Time * 1.1f + 1f) * Walk;
                p[1] += 6f * side * Walk;

                // The body carried over a planted leg comes down and forward.
                y[1] += (7f + 5f * lean) * Walk;
                y[2] += 6f * lean * Walk;
                y[4] += -8f * lean * Walk;
                y[7] += -8f * lean * Walk;
                shift.y -= (0.04f + 0.1f * lean) * Walk;
            }

            // ---- the attacks --------------------------------------------------------------------------
            if (Attack == AttackSlam)
            {
                // Raised up and flung forward down at the target, the body coming behind it.
                float t = AttackT;
                // Raise and fall hand over within the same 1.3 to SlamHit window, so their weights
                // sum to 1 there. The thighs blend from -165 to -70 with no gap.
                float raise = Smooth(0f, 1f, t) * (1f - Smooth(1.3f, SlamHit, t));
                float fall = Smooth(1.3f, SlamHit, t) * (1f - Smooth(1.75f, SlamTime, t));
                // A tremor before the strike.
                float shake = Mathf.Sin(t * 40f) * 2f
                    * Smooth(0.9f, 1.1f, t) * (1f - Smooth(1.25f, 1.3f, t));
                foreach (int thigh in new[] { 3, 6 })
                {
                    y[thigh] += -165f * raise - 70f * fall + shake;
                }
                y[4] += -30f * raise + 10f * fall;
                y[7] += -30f * raise + 10f * fall;
                r[3] += 15f * raise;
                r[6] += -15f * raise;
                y[1] += -16f * raise + 32f * fall;
                y[2] += -12f * raise + 8f * fall;
                y[9] += -10f * fall;
                y[11] += -10f * fall;
                y[10] += 18f * fall;
                y[12] += 18f * fall;
                shift.y -= 0.3f * fall;
                shift.z += 0.3f * fall;
            }
            else if (Attack == AttackSweep)
            {
                // Wound back first, then swept across.
                float t = AttackT;
                float wind = Smooth(0f, 0.8f, t) * (1f - Smooth(0.8f, SweepHit, t));
                float swing = Smooth(0.8f, SweepHit, t) * (1f - Smooth(1.3f, SweepTime, t));
                r[6] += 105f * wind + 15f * swing;
                y[6] += -45f * wind - 62f * swing;
                y[7] += -35f * wind + 5f * swing;
                p[1] += 22f * wind - 14f * swing;
                y[1] += -6f * wind + 24f * swing;
                r[1] += -5f * wind + 6f * swing;
                y[3] += 12f * (wind + swing);
                shift.y -= 0.2f * swing;
            }

            // ---- rising and being put down ------------------------------------------------------------
            towards = Smooth(0f, 1f, Rise);
            settle = Smooth(0f, 1f, Sink);
            y[1] += 30f * (1f - towards) + 28f * settle;
            y[3] += -60f * (1f - towards) - 50f * settle;
            y[6] += -60f * (1f - towards) - 50f * settle;
            y[2] += 25f * settle;
            shift.y -= 4.6f * (1f - towards) + 4.3f * settle;

            for (int i = 0; i < 13; i++)
            {
                Local[i] = Turn.Euler(y[i], p[i], r[i]);
            }
            // Set only here, once every section has added to shift.
            RootShift = shift;
        }
    }
}
