/*
 * Draws a short-lived expanding ring: Spawn creates a looped line with Combat's line material, and
 * Update grows its radius, fades its colour and thins it over 0.45 seconds, then destroys the
 * object.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// Expanding, fading ring of light on the water when Njord stamps a foot.
internal class ShockRing : MonoBehaviour
{
  private const float Duration = 0.45f;
  private const int Points = 48;
  private static readonly Color RingColor = new(0.8f, 0.9f, 1f, 0.8f);

  public static void Spawn(Vector3 point, float radius)
  {
    if (Combat.LineMaterial == null) return;
    GameObject go = new("njord_shock_ring");
    go.transform.position = point + Vector3.up * 0.2f;
    ShockRing ring = go.AddComponent<ShockRing>();
    ring.radius = radius;
    ring.line = Combat.CreateLine(go.transform, "ring", Points);
    ring.line.loop = true;
  }

  private LineRenderer line;
  private float radius;
  private float time;

  private void Update()
  {
    time += Time.deltaTime;
    float t = time / Duration;
    if (t >= 1f)
    {
      // The ring removes itself when its time is up, so the caller keeps no reference and does no
      // cleanup.
      Destroy(gameObject);
      return;
    }
    // Ease-out growth from 0.5 to the radius: at t = 0.5 the factor is 0.75, so a radius of 4
    // gives 3.125.
    float r = Mathf.Lerp(0.5f, radius, 1f - (1f - t) * (1f - t));
    Color c = new(RingColor.r, RingColor.g, RingColor.b, RingColor.a * (1f - t));
    line.startColor = c;
    line.endColor = c;
    line.widthMultiplier = Mathf.Lerp(0.6f, 0.1f, t);
    Vector3 center = transform.position;
    for (int i = 0; i < Points; i++)
    {
      float a = i * Mathf.PI * 2f / Points;
      line.SetPosition(i, center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r);
    }
  }
}
