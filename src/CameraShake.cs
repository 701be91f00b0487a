/*
 * Shakes the game camera after impacts: Add scales a hit by its distance, lazily attaches one
 * shared component to the camera and keeps the strongest pending intensity, while LateUpdate
 * decays that intensity and rotates the camera by a noise offset until it reaches zero and
 * disables itself.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// Screen rumble when Njord hits the ground. Runs after the camera updates
// so the offset isn't overwritten and doesn't drift into the player's aim.
[DefaultExecutionOrder(20000)]
internal class CameraShake : MonoBehaviour
{
  private static CameraShake instance;

  public static void Add(Vector3 point, float range, float strength)
  {
    GameCamera camera = GameCamera.instance;
    if (camera == null) return;
    float dist = Vector3.Distance(point, camera.transform.position);
    if (dist > range) return;
    if (instance == null)
      instance = camera.gameObject.AddComponent<CameraShake>();
    // Falloff is linear, e.g. strength 2 at distance 5 of range 10 gives 1; Max keeps a weaker hit
    // from cutting short a stronger shake.
    instance.intensity = Mathf.Max(instance.intensity, strength * (1f - dist / range));
    instance.enabled = true;
  }

  private float intensity;
  private float noise;

  private void LateUpdate()
  {
    intensity -= Time.deltaTime * 2.5f;
    if (intensity <= 0f)
    {
      intensity = 0f;
      enabled = false;
      return;
    }
    noise += Time.deltaTime * 35f;
    float amp = intensity * intensity * 3f;
    Quaternion offset = Quaternion.Euler(
      (Mathf.PerlinNoise(noise, 0.3f) - 0.5f) * 2f * amp,
      (Mathf.PerlinNoise(0.7f, noise) - 0.5f) * 2f * amp, 0f);
    transform.rotation *= offset;
  }
}
