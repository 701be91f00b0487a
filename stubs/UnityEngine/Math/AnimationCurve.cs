// Stands in for Unity's AnimationCurve and Keyframe: keys with tangents, evaluated by Hermite interpolation.
using System;

namespace UnityEngine;

public struct Keyframe
{
    public float time;
    public float value;
    public float inTangent;
    public float outTangent;

    public Keyframe(float time, float value)
        : this(time, value, 0f, 0f)
    {
    }

    public Keyframe(float time, float value, float inTangent, float outTangent)
    {
        this.time = time;
        this.value = value;
        this.inTangent = inTangent;
        this.outTangent = outTangent;
    }
}

public class AnimationCurve
{
    private Keyframe[] m_keys;

    public AnimationCurve(params Keyframe[] keys)
    {
        this.keys = keys;
    }

    // A copy of the keys, sorted by time.
    public Keyframe[] keys
    {
        get => (Keyframe[])m_keys.Clone();
        set
        {
            m_keys = (Keyframe[])(value ?? Array.Empty<Keyframe>()).Clone();
            Array.Sort(m_keys, (a, b) => a.time.CompareTo(b.time));
        }
    }

    public int length => m_keys.Length;

    // Straight line from (timeStart, valueStart) to (timeEnd, valueEnd).
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        // When timeStart equals timeEnd this stub still makes two flat keys, where Unity gives a
        // curve with one key at (timeStart, valueStart).
        float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
    }

    // Held at the end keys' values outside them.
    public float Evaluate(float time)
    {
        Keyframe[] k = m_keys;
        if (k.Length == 0) return 0f;
        if (time <= k[0].time) return k[0].value;
        if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
        int i = 1;
        while (k[i].time < time) i++;
        Keyframe a = k[i - 1], b = k[i];
        float dt = b.time - a.time;
        if (dt <= 0f) return b.value;
        float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt +
            (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
    }
}
