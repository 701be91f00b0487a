// Stands in for Unity's LineRenderer and TrailRenderer: a line keeps its points and look; a trail
// records where its transform went each frame (points closer than minVertexDistance are skipped,
// points older than time dropped). Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum LineAlignment
{
    View,
}

public enum LineTextureMode
{
    Stretch,
    Tile,
}

public class LineRenderer : Renderer
{
    private Vector3[] points = new Vector3[2];

    public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }

    /// An index outside the points is ignored, as Unity only logs it.
    public void SetPosition(int index, Vector3 position)
    {
        if (index >= 0 && index < points.Length) points[index] = position;
    }

    public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));

    public Vector3 GetPosition(int index) => points[index];

    public bool useWorldSpace { get; set; } = true;

    public bool loop { get; set; }

    public float startWidth { get; set; } = 1f;

    public float endWidth { get; set; } = 1f;

    public float widthMultiplier { get; set; } = 1f;

    public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));

    public Color startColor { get; set; } = Color.white;

    public Color endColor { get; set; } = Color.white;

    public Gradient colorGradient { get; set; } = new Gradient();

    public LineAlignment alignment { get; set; }

    public LineTextureMode textureMode { get; set; }

    public Vector2 textureScale { get; set; } = Vector2.one;

    public int numCapVertices { get; set; }

    public int numCornerVertices { get; set; }

    public bool generateLightingData { get; set; }
}

public class TrailRenderer : Renderer
{
    private List<Vector3> points = new List<Vector3>();
    private List<float> times = new List<float>();

    public float time { get; set; } = 5f;

    public float minVertexDistance { get; set; } = 0.1f;

    public bool emitting { get; set; } = true;

    public float startWidth { get; set; } = 1f;

    public float endWidth { get; set; } = 1f;

    public float widthMultiplier { get; set; } = 1f;

    public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));

    public Color startColor { get; set; } = Color.white;

    public Color endColor { get; set; } = Color.white;

    public Gradient colorGradient { get; set; } = new Gradient();

    public int positionCount => points.Count;

    public Vector3 GetPosition(int index) => points[index];

    public void Clear()
    {
        points.Clear();
        times.Clear();
    }

    internal override void EngineUpdate(float dt)
    {
        while (times.Count > 0 && Time.time - times[0] > time)
        {
            times.RemoveAt(0);
            points.RemoveAt(0);
        }
        Vector3 at = transform.position;
        if (enabled && emitting && (points.Count == 0 || (at - points[points.Count - 1]).magnitude >= minVertexDistance))
        {
            points.Add(at);
            times.Add(Time.time);
        }
    }
}
