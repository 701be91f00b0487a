using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Poses the alligator's bones (GatorMesh's order) from its gait, swimming, bite, turn, slope and
/// death roll. Angles are in degrees: a positive pitch tips the nose down, a positive yaw turns it
/// right.
/// </summary>
internal class GatorRig
{
    /// <summary>How far through a stride it is, in radians.</summary>
    public float Stride;
    /// <summary>Speed over 3 m/s: 1 is a full walk.</summary>
    public float Amount;
    /// <summary>0 on land to 1 swimming.</summary>
    public float Swim;
    /// <summary>Running time, in seconds, driving the idle motion.</summary>
    public float Time;
    /// <summary>0 with the jaw shut to 1 wide open.</summary>
    public float Open;
    public float HeadRaise;
    public float Shake;
    /// <summary>How far the body bends into a turn.</summary>
    public float Lag;
    public float Pitch;
    /// <summary>The death roll's spin about the body's length.</summary>
    public float Roll;
    /// <summary>0 to 1, how far the body curls into a C while rolling.</summary>
    public float Coil;
    /// <summary>How far the body throws itself forward, in metres.</summary>
    public float Lunge;

    public readonly Turn[] Local = new Turn[GatorMesh.BoneCount];
    /// <summary>Translation of the model, relative to where it rests.</summary>
    public Vector3 RootShift;
    public Turn RootTurn;

    // The body rolls about its middle, not about the ground under it.
    private static readonly Vector3 Spin = new Vector3(0f, 0.6f, 0f);

    /// <summary>
    /// Radians of stride per second at a speed in m/s. The stride lengthens as it speeds up: 1.1 m a
    /// cycle from a standstill, 1.46 m at 3 m/s.
    /// </summary>
    public static float StrideRate(float speed)
    {
        return speed * 2f * Mathf.PI / (1.1f + 0.12f * speed);
    }

    public void Solve()
    {
        // Made new each call and added to by every section, as in RootBeastRig.
        int n = GatorMesh.BoneCount;
        float[] y = new float[n];
        float[] p = new float[n];
        float[] r = new float[n];
        float land = 1f - Mathf.Max(Swim, Coil);
        float walk = Mathf.Min(Amount, 1.4f) * land;
        float side = Mathf.Sin(Stride);
        Vector3 shift = Vector3.zero;

        // Standing: a slow breath, and the tail idly sweeping.
        p[GatorMesh.Chest] = 1.5f * Mathf.Sin(Time * 1.1f);
        p[GatorMesh.Neck] = -1f * Mathf.Sin(Time * 1.1f + 0.5f);
        for (int i = 0; i < 4; i++) y[GatorMesh.Tail1 + i] = 4f * Mathf.Sin(Time * 0.7f - i * 0.6f) * (1f - Mathf.Min(Amount, 1f));

        // Walking: the spine swings in an S against the legs, and the wave runs out along the tail.
        y[GatorMesh.Pelvis] += -4f * side * walk;
        y[GatorMesh.Chest] += 7f * side * walk;
        y[GatorMesh.Head] += -4f * side * walk;
        for (int i = 0; i < 4; i++) y[GatorMesh.Tail1 + i] += 8f * Mathf.Sin(Stride - (i + 1) * 0.9f) * walk;
        shift.y += 0.03f * Mathf.Cos(2f * Stride) * walk;

        // Swimming: the tail sculls, wider towards its tip, the body barely moving against it.
        float scull = Swim * (0.35f + 0.65f * Mathf.Min(Amount, 1f));
        y[GatorMesh.Pelvis] += -3f * side * scull;
        for (int i = 0; i < 4; i++) y[GatorMesh.Tail1 + i] += (10f + 6f * i) * Mathf.Sin(Stride - i * 0.8f) * scull;

        // Diagonal pairs step together: front left with rear right, front right with rear left.
        int[] thighs = { GatorMesh.ThighFL, GatorMesh.ThighFR, GatorMesh.ThighBL, GatorMesh.ThighBR };
        float tuck = 1f - land;
        for (int leg = 0; leg < 4; leg++)
        {
            int thigh = thighs[leg];
            // -1 on the left, 1 on the right.
            float s = (leg & 1) == 0 ? -1f : 1f;
            float phase = Stride + (leg == 1 || leg == 2 ? Mathf.PI : 0f);
            // The foot is up for the half cycle it swings forward, and comes down at its end,
            // where sin(Stride) crosses zero.
            float lift = Mathf.Max(0f, Mathf.Sin(phase)) * 30f * walk;
            // The lunge throws the front legs forward and pushes off with the rear; in water or in
            // a roll the legs lie back along the flanks.
            float swing = -Mathf.Cos(phase) * 25f * walk + (leg < 2 ? 40f : -35f) * Lunge - 65f * tuck;
            // A forward swing yaws a left leg positive and a right leg negative; a lift rolls the
            // knee up, negative on the left.
            y[thigh] += -s * swing;
            r[thigh] += s * (lift + 25f * tuck);
            // The shin hangs nearer upright as the knee lifts, and straightens out behind when
            // tucked.
            r[thigh + 1] += s * (50f * tuck - 0.5f * lift);
        }

        // Turning: the body bends round the turn, head and tail both towards its inside.
        y[GatorMesh.Chest] += Lag * 0.3f;
        y[GatorMesh.Neck] += Lag * 0.3f;
        y[GatorMesh.Head] += Lag * 0.25f;
        for (int i = 0; i < 4; i++) y[GatorMesh.Tail1 + i] += -Lag * 0.3f;

        // The bite: the skull tips up as the jaw drops, and a held prey is shaken side to side.
        y[GatorMesh.Neck] += Shake * 0.6f;
        y[GatorMesh.Head] += Shake * 0.4f;
        r[GatorMesh.Head] += Shake * 0.5f;
        p[GatorMesh.Neck] += HeadRaise * 0.3f;
        p[GatorMesh.Head] += HeadRaise;
        p[GatorMesh.Jaw] += 40f * Open;

        // The lunge: the body shoots forward and up off the ground, neck stretched, tail raised.
        shift.z += Lunge;
        shift.y += 0.15f * Lunge;
        p[GatorMesh.Neck] += -12f * Lunge;
        p[GatorMesh.Tail1] += 10f * Lunge;

        // The roll: head and tail curl round to the same side, in a C.
        y[GatorMesh.Chest] += -8f * Coil;
        y[GatorMesh.Neck] += -12f * Coil;
        p[GatorMesh.Neck] += 8f * Coil;
        for (int i = 0; i < 4; i++) y[GatorMesh.Tail1 + i] += 20f * Coil;

        for (int i = 0; i < n; i++)
        {
            Local[i] = Turn.Euler(p[i], y[i], r[i]);
        }
        // Each foot undoes its thigh and shin, so the paw stays flat to the body.
        foreach (int thigh in thighs)
        {
            Local[thigh + 2] = (Local[thigh] * Local[thigh + 1]).Inverse;
        }

        // The slope tips the body about the ground under it; the roll spins it about its middle.
        Turn tilt = Turn.Euler(Pitch, 0f, 0f);
        Turn spin = Turn.Euler(0f, 0f, Roll);
        RootTurn = tilt * spin;
        RootShift = shift + tilt * (Spin - spin * Spin);
    }
}
