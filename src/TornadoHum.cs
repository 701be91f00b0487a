/*
 * Plays the tornado sound for a lifetime by starting a fresh one-shot clip every clip length minus
 * two seconds, so consecutive clips overlap, and ramping each clip in and out over one second to
 * crossfade them. Stop fades all clips and removes the object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

// Tornado sound, played as overlapping crossfaded clips.
internal class TornadoHum : MonoBehaviour
{
  private const float Volume = 0.9f;
  private const float Fade = 1f;
  private const float Overlap = 2f;
  private const float MaxLength = 7.5f;

  // Looping the ~8 second howl by cutting into short clips drops the pitch
  // and sounds machine-gunned. Instead one full clip at a time, crossfaded.
  public static TornadoHum Start(Transform parent, float lifetime)
  {
    GameObject go = new("tornado_hum");
    go.transform.SetParent(parent, false);
    TornadoHum hum = go.AddComponent<TornadoHum>();
    hum.length = NorseDemigods.Resources.SfxTornado != null
      ? Mathf.Min(NorseDemigods.Resources.SfxTornado.length, MaxLength) : MaxLength;
    // A lifetime of zero or less never expires on its own; only Stop ends it.
    hum.endAt = lifetime > 0f ? Time.time + lifetime : float.MaxValue;
    return hum;
  }

  private readonly List<KeyValuePair<AudioSource, float>> sources = new();
  private float length;
  private float next;
  private float endAt;

  private void Update()
  {
    if (Time.time >= endAt)
    {
      Stop();
      return;
    }
    if (Time.time >= next)
    {
      // With a 7.5 second clip a new copy starts every 5.5 seconds; the one-second floor keeps a
      // very short clip from restarting every frame.
      next = Time.time + Mathf.Max(1f, length - Overlap);
      AudioSource source = RuneSound.Loop(NorseDemigods.Resources.SfxTornado, transform, 0f, 1f, 60f);
      if (source != null)
      {
        source.loop = false;
        sources.Add(new KeyValuePair<AudioSource, float>(source, Time.time));
      }
    }
    for (int i = sources.Count - 1; i >= 0; i--)
    {
      AudioSource source = sources[i].Key;
      float age = Time.time - sources[i].Value;
      if (source == null || age >= length)
      {
        if (source != null) Destroy(source.gameObject);
        sources.RemoveAt(i);
      }
      else
      {
        // Fade-in times fade-out: with length 7.5 the volume is a full 0.9 from age 1 to 6.5, and
        // 0.45 at age 7.
        source.volume = Volume * Mathf.Clamp01(age / Fade)
          * Mathf.Clamp01((length - age) / Fade);
      }
    }
  }

  // Fades out every playing clip and removes the hum.
  public void Stop()
  {
    foreach (KeyValuePair<AudioSource, float> pair in sources)
      RuneSound.FadeOut(pair.Key, 0.5f);
    sources.Clear();
    Destroy(gameObject);
  }

}
