// Stands in for Unity's AudioSource and AudioClip: a clip keeps its samples; a source keeps its
// settings and plays silently: time runs with the frames (times pitch), and a clip that doesn't
// loop stops once its length has passed.
using System;
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioRolloffMode
{
    Logarithmic,
    Linear,
}

public sealed class AudioClip : Object
{
    private float[] data = new float[0];

    public int samples { get; private set; }

    public int channels { get; private set; }

    public int frequency { get; private set; }

    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    /// <summary>
    /// The stream flag is ignored here; in Unity it asks for a streamed clip.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

    /// Writes the interleaved samples from offsetSamples on.
    public bool SetData(float[] data, int offsetSamples)
    {
        // Samples past the clip's end are dropped here, and GetData below reads likewise, whereas
        // Unity wraps them round to the clip's start; the result is always true.
        Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
        return true;
    }

    public bool GetData(float[] data, int offsetSamples)
    {
        Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
        return true;
    }

    internal override Object EngineCopy()
    {
        var copy = (AudioClip)MemberwiseClone();
        copy.data = (float[])data.Clone();
        return copy;
    }
}

public class AudioSource : Behaviour
{
    private bool playing, paused;

    public AudioClip clip { get; set; }

    public AudioMixerGroup outputAudioMixerGroup { get; set; }

    public float volume { get; set; } = 1f;

    public float pitch { get; set; } = 1f;

    public bool loop { get; set; }

    public bool playOnAwake { get; set; } = true;

    public int priority { get; set; } = 128;

    public float spatialBlend { get; set; }

    public float minDistance { get; set; } = 1f;

    public float maxDistance { get; set; } = 500f;

    public AudioRolloffMode rolloffMode { get; set; }

    /// Seconds into the clip.
    public float time { get; set; }

    public bool isPlaying => playing && !paused;

    public void Play()
    {
        time = 0f;
        playing = true;
        paused = false;
    }

    public void Stop() => playing = paused = false;

    public void Pause() => paused = playing;

    public void UnPause() => paused = false;

    internal override void EngineUpdate(float dt)
    {
        if (!isPlaying) return;
        time += dt * pitch;
        float length = clip != null ? clip.length : 0f;
        if (time < length) return;
        if (loop && length > 0f) time %= length;
        else Stop();
    }
}
