/*
 * Draws a short-lived lightning strike made of jagged line strips, with a point light and sound
 * unless it is quiet. Spawn creates the object and sets its fields in the same call, so Start,
 * which runs before the first Update, already sees them when it builds the lines and light. Update
 * then re-jags the lines every 0.05 s and fades them out, and the object destroys itself once its
 * life is over.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// A short lightning bolt: a few jagged lines and, unless quiet, a flash light and
// sound.
internal class GoatBolt : MonoBehaviour
{
    private static readonly Color Bolt = new(0.55f, 0.85f, 1f, 1f);

    private LineRenderer[] lines;
    private Light flash;
    private Vector3 from;
    private Vector3 dir;
    private float age;
    private float nextJag;
    // fixedLength 0 picks a random length on every jag
    private float fixedLength;
    private bool faint;
    private bool quiet;
    private float Life => faint ? 0.22f : 0.45f;

    public static void Spawn(Vector3 at, Vector3 dir) => Spawn(at, dir, 0f, false);

    // faint strikes are thinner, shorter-lived and quieter; quiet ones carry no
    // sound and no light
    public static void Spawn(Vector3 at, Vector3 dir, float length, bool faint, bool quiet = false)
    {
        // Assigning the position through the object initializer places the bolt before the
        // component is added.
        var b = new GameObject("lad_goat_bolt") { transform = { position = at } }.AddComponent<GoatBolt>();
        b.from = at; b.dir = dir; b.fixedLength = length; b.faint = faint; b.quiet = quiet;
        // A quiet bolt still gets its lines, but Start also skips the light, so nothing here is
        // heard or lit.
        if (quiet) return;
        RuneSound.PlayShort(NorseDemigods.Resources.SfxElectricity, at,
            faint ? 0.15f : 0.35f,
            0.15f, faint ? 0.067f : 0.2f, Random.Range(1.3f, 1.7f), faint ? 18f : 30f);
        if (!faint) RuneSound.PlayShort(NorseDemigods.Resources.SfxLightningStart, at,
            0.5f, 0.25f, 0.12f, Random.Range(1.4f, 1.8f), 30f);
    }

    private void Start()
    {
        lines = new LineRenderer[faint ? 2 : 3];
        float width = faint ? 0.45f : 1f;
        for (int i = 0; i < lines.Length; i++)
        {
            // Ten points per line, which Jag fills one for one.
            lines[i] = Combat.CreateLine(transform, "bolt", 10);
            if (lines[i] != null)
            {
                lines[i].startWidth = (i == 0 ? 0.06f : 0.025f) * width;
                lines[i].endWidth = 0.008f * width;
            }
        }
        if (!quiet)
        {
            flash = gameObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = Bolt;
            flash.range = faint ? 3f : 6f;
            flash.shadows = LightShadows.None;
        }
        Jag();
    }

    private void Jag()
    {
        float length = fixedLength > 0f ? fixedLength : Random.Range(1.4f, 2.6f);
        // Crossing with up fails when dir is near vertical, so forward is used instead to keep a
        // usable perpendicular axis.
        Vector3 across = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
        Vector3 across2 = Vector3.Cross(across, dir);
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line == null) continue;
            // the first line is the main bolt, the others branch off along it
            Vector3 from0 = i == 0 ? from : from + dir * length * Random.Range(0.25f, 0.5f);
            Vector3 d = i == 0 ? dir : (dir + across * Random.Range(-0.8f, 0.8f) + across2 * Random.Range(-0.6f, 0.2f)).normalized;
            float trim = i == 0 ? length : length * 0.45f;
            for (int j = 0; j < 10; j++)
            {
                float k = j / 9f;
                Vector3 p = from0 + d * trim * k;
                // The first point is never jittered, so each line stays anchored at its start. The
                // sideways jitter shrinks toward the tip: with length 2 it reaches 0.096 per axis
                // at the base and 0.048 at the end.
                if (j > 0)
                    p += (across * Random.Range(-1f, 1f) + across2 * Random.Range(-1f, 1f)) * 0.12f * trim
                        * (1f - k * 0.5f) * 0.4f;
                line.SetPosition(j, p);
            }
        }
        nextJag = age + 0.05f;
    }

    private void Update()
    {
        age += Time.deltaTime;
        // Life is 0.45 s, or 0.22 s for faint bolts.
        if (age > Life) { Destroy(gameObject); return; }
        if (age >= nextJag) Jag();
        // fading over the bolt's life, with a per-frame flicker
        float fade = (1f - age / Life) * (0.6f + 0.4f * Random.value);
        foreach (var line in lines)
        {
            if (line == null) continue;
            line.startColor = new Color(Bolt.r, Bolt.g, Bolt.b, fade);
            line.endColor = new Color(1f, 1f, 1f, fade * 0.6f);
        }
        if (flash != null) flash.intensity = (faint ? 1.2f : 4f) * fade;
    }
}
