// Stands in for Unity's RectTransform: a Transform laid out in its parent's rectangle by anchors, a
// pivot, a size delta and an anchored position (the pivot's offset from the anchor point).
namespace UnityEngine;

public sealed class RectTransform : Transform
{
    private float depth;

    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

    public Vector2 anchoredPosition { get; set; }

    /// The local position follows from the anchored position and the parent's rectangle.
    public override Vector3 localPosition
    {
        get
        {
            Vector2 at = AnchorPoint();
            return new Vector3(at.x + anchoredPosition.x, at.y + anchoredPosition.y, depth);
        }
        set
        {
            Vector2 at = AnchorPoint();
            anchoredPosition = new Vector2(value.x - at.x, value.y - at.y);
            depth = value.z;
        }
    }

    /// This rectangle in local space, around the pivot.
    public Rect rect
    {
        get
        {
            Vector2 outer = parentTransform is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
            float w = outer.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
            float h = outer.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            return new Rect(-pivot.x * w, -pivot.y * h, w, h);
        }
    }

    /// Bottom left, top left, top right, bottom right, in world space.
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        Rect r = rect;
        fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
        fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
        fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
        fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
    }

    private Vector2 AnchorPoint()
    {
        if (!(parentTransform is RectTransform p)) return Vector2.zero;
        Rect r = p.rect;
        float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
        float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
        return new Vector2(r.x + r.width * ax, r.y + r.height * ay);
    }
}
