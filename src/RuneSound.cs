/*
 * Builds fully 3D audio sources for spell sounds, each on a new object that is either left at a
 * point or parented to a transform it follows. The one-shot Play and PlayShort calls schedule
 * their object's destruction from the clip length. Loop returns the source to the caller, who ends
 * it through FadeOut. FadeOut detaches the source and lets a SoundFade component ramp its volume
 * down and remove it.
 */
using System;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Audio for the book's spells. One place for the player's spatial blend,
/// falloff and the game mixer, so every spell carries its sound to
/// everyone standing near it - including the person watching.
/// </summary>
internal static class RuneSound
{
    private static UnityEngine.Audio.AudioMixerGroup mixer;
    /// <summary>
    /// The mixer group is looked up once, from a prefab's AudioSource. The flag is set first, so if
    /// the scene or prefab is not there yet the lookup is not retried and mixer stays null.
    /// </summary>
    private static bool mixerChecked;

    private static AudioSource Create(AudioClip clip, Vector3 position, Transform parent, float volume, float pitch, float range)
    {
        if (clip == null) return null;
        if (!mixerChecked)
        {
            mixerChecked = true;
            mixer = ZNetScene.instance?.GetPrefab("sfx_blob_hit")?.GetComponentInChildren<AudioSource>(true)
                ?.outputAudioMixerGroup;
        }
        var holder = new GameObject("rune_sound");
        // Parented sources sit at the parent's origin; the others sit at the given point.
        if (parent != null) holder.transform.SetParent(parent, false);
        else holder.transform.position = position;
        var source = holder.AddComponent<AudioSource>();
        source.clip = clip;
        source.outputAudioMixerGroup = mixer;
        source.spatialBlend = 1f;
        // Linear rolloff: full volume within 3 units, falling to silence at range.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 3f;
        source.maxDistance = range;
        source.volume = volume;
        source.pitch = pitch;
        source.priority = 64;
        source.playOnAwake = false;
        return source;
    }

    public static void Play(AudioClip clip, Vector3 position, float volume = 1f, float pitch = 1f, float range = 40f)
    {
        var source = Create(clip, position, null, volume, pitch, range);
        if (source == null) return;
        source.Play();
        // Lifetime is the clip length divided by pitch, since pitch changes playback speed, plus a
        // margin, e.g. a 2 s clip at pitch 0.8 lives 2.7 s. The 0.1 floor keeps a zero pitch from
        // dividing by zero.
        UnityEngine.Object.Destroy(source.gameObject, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
    }

    /// <summary>Sound that moves with the caster - channeling, blasts, orb flight.</summary>
    public static void Play(AudioClip clip, Transform follow, float volume = 1f, float pitch = 1f, float range = 40f)
    {
        var source = Create(clip, Vector3.zero, follow, volume, pitch, range);
        if (source == null) return;
        source.Play();
        UnityEngine.Object.Destroy(source.gameObject, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
    }

    /// <summary>Plays only the start of a clip, then fades it out.</summary>
    public static void PlayShort(AudioClip clip, Vector3 position, float length, float fade, float volume = 1f, float pitch = 1f, float range = 40f)
    {
        var source = Create(clip, position, null, volume, pitch, range);
        if (source == null) return;
        source.Play();
        // Fades after length seconds; the object is removed at whichever comes first, clip end or
        // length plus fade, e.g. 0.5 and 0.3 on a 3 s clip end at 1.0 s.
        source.gameObject.AddComponent<SoundFade>().Begin(source, fade, length);
        UnityEngine.Object.Destroy(source.gameObject, Mathf.Min(clip.length / Mathf.Max(0.1f, pitch), length + fade) + 0.2f);
    }

    /// <summary>A layer that runs as long as the spell is held, following the player.</summary>
    public static AudioSource Loop(AudioClip clip, Transform parent, float volume, float pitch = 1f, float range = 35f)
    {
        // Only FadeOut or destroying its parent ends a loop.
        var source = Create(clip, Vector3.zero, parent, volume, pitch, range);
        if (source == null) return null;
        source.loop = true;
        source.Play();
        return source;
    }

    public static void FadeOut(AudioSource source, float time = 0.4f)
    {
        if (source == null) return;
        // Detaching keeps the sound playing when its parent is destroyed.
        source.gameObject.transform.SetParent(null, true);
        source.gameObject.AddComponent<SoundFade>().Begin(source, time, 0f);
    }

    private class SoundFade : MonoBehaviour
    {
        private AudioSource source;
        private float speed;
        private float wait;

        public void Begin(AudioSource audio, float time, float delay = 0f)
        {
            source = audio;
            // Speed is chosen so the current volume reaches zero in time seconds, e.g. 0.75 over
            // 0.4 s falls by 1.875 per second.
            speed = audio.volume / Mathf.Max(0.05f, time);
            wait = delay;
        }

        private void Update()
        {
            if (source == null)
            {
                // The source is already gone.
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            if (wait > 0f)
            {
                wait -= Time.deltaTime;
                return;
            }
            source.volume -= speed * Time.deltaTime;
            // Removing the object also removes the source.
            if (source.volume <= 0.001f) UnityEngine.Object.Destroy(gameObject);
        }
    }
}
