// Stands in for Unity's Bounds, Rect and Ray: an axis-aligned box, a 2D rectangle and a ray.
namespace UnityEngine;

public struct Bounds
{
    private Vector3 m_center;
    private Vector3 m_extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        m_center = center;
        m_extents = size * 0.5f;
    }

    public Vector3 center { get => m_center; set => m_center = value; }
    public Vector3 extents { get => m_extents; set => m_extents = value; }
    public Vector3 size { get => m_extents * 2f; set => m_extents = value * 0.5f; }
    public Vector3 min { get => m_center - m_extents; set => SetMinMax(value, max); }
    public Vector3 max { get => m_center + m_extents; set => SetMinMax(min, value); }

    public void SetMinMax(Vector3 min, Vector3 max)
    {
        m_extents = (max - min) * 0.5f;
        m_center = min + m_extents;
    }

    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.min);
        Encapsulate(bounds.max);
    }

    // Grows the size by amount on every axis.
    public void Expand(float amount) => m_extents += new Vector3(amount, amount, amount) * 0.5f;
    public void Expand(Vector3 amount) => m_extents += amount * 0.5f;

    public bool Contains(Vector3 p)
    {
        Vector3 lo = min, hi = max;
        return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
    }

    public bool Intersects(Bounds other)
    {
        Vector3 lo = min, hi = max, olo = other.min, ohi = other.max;
        return lo.x <= ohi.x && hi.x >= olo.x && lo.y <= ohi.y && hi.y >= olo.y && lo.z <= ohi.z && hi.z >= olo.z;
    }

    public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);

    public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
}

public struct Rect
{
    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public float x { get; set; }
    public float y { get; set; }
    public float width { get; set; }
    public float height { get; set; }
    /// <summary>
    /// These four are read-only here, while in Unity xMin, yMin, xMax and yMax can be set, moving
    /// one edge and keeping the other.
    /// </summary>
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    public Vector2 position => new Vector2(x, y);
    public Vector2 size => new Vector2(width, height);
    public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);

    public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
}

public struct Ray
{
    public Ray(Vector3 origin, Vector3 direction)
    {
        this.origin = origin;
        this.direction = direction.normalized;
    }

    public Vector3 origin { get; set; }
    /// <summary>
    /// Unity normalizes a direction given to this setter, but the stub keeps it as given, so only
    /// the constructor normalizes.
    /// </summary>
    public Vector3 direction { get; set; }

    public Vector3 GetPoint(float distance) => origin + direction * distance;
}
