/*
 * Draws a short lightning strike from a fixed point to a player. Spawn sets it up in one call: a
 * line, a point light, two sounds and camera shake, all scaled by strength. Update redraws the
 * line about every 0.03 s towards the target's current centre and destroys the object when time
 * runs out.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// A short lightning bolt from a point to a player: a jagged line redrawn every few frames,
// a flash of light, sound and camera shake.
internal class MjolnirShockFx : MonoBehaviour
{
    private LineRenderer bolt;
    private Vector3 from;
    private Player target;
    private float until;
    private float width;
    private float nextJitter;

    public static void Spawn(Vector3 from, Player target, int strength)
    {
        GameObject go = new GameObject("mjolnir_shock");
        MjolnirShockFx fx = go.AddComponent<MjolnirShockFx>();
        fx.from = from;
        fx.target = target;
        // The strike lasts 0.25 s plus 0.08 s per strength point; strength 3 gives 0.49 s.
        fx.until = Time.time + 0.25f + 0.08f * strength;
        // The width grows by 0.03 per point and reaches its 0.3 cap at strength 8.
        fx.width = Mathf.Min(0.06f + 0.03f * strength, 0.3f);
        fx.bolt = Combat.CreateLine(go.transform, "shock_bolt", 10);

        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.6f, 0.85f, 1f);
        light.range = 6f + strength;
        light.intensity = 3f + strength;
        light.shadows = LightShadows.None;

        fx.transform.position = from;
        RuneSound.Play(NorseDemigods.Resources.SfxElectricity, from, 0.8f, 1f, 30f);
        // Heavier strikes get the thunder impact instead of the plain lightning sound.
        RuneSound.Play(strength >= 3 ? NorseDemigods.Resources.SfxThunderImpact : NorseDemigods.Resources.SfxLightning, from, 0.6f + 0.1f * Mathf.Min(strength, 4), 1f, 40f);
        // The shake reaches its 0.4 cap at strength 6.
        CameraShake.Add(from, 10f, Mathf.Min(0.1f + 0.05f * strength, 0.4f));
    }

    private void Update()
    {
        // The strike also ends early if the target is gone or no line could be created.
        if (Time.time >= until || target == null || bolt == null)
        {
            Destroy(gameObject);
            return;
        }

        if (Time.time < nextJitter)
        {
            return;
        }

        nextJitter = Time.time + 0.03f;
        // The far end is re-read on each redraw, so the bolt follows a moving target.
        Vector3 to = target.GetCenterPoint();
        bolt.startWidth = width;
        bolt.endWidth = width * 0.5f;
        bolt.startColor = bolt.endColor = new Color(0.8f, 0.93f, 1f, 0.95f);
        for (int i = 0; i < 10; i++)
        {
            float t = i / 9f;
            Vector3 point = Vector3.Lerp(from, to, t);
            // Both ends stay exact; the eight inner points are offset by up to 0.25.
            if (i > 0 && i < 9)
            {
                point += Random.insideUnitSphere * 0.25f;
            }

            bolt.SetPosition(i, point);
        }
    }
}
