// Stands in for Unity's Canvas, CanvasGroup, RenderMode and RectTransformUtility: nothing is rendered;
// canvases and groups keep their settings, a root overlay canvas covers the screen each frame, and the
// utility maps rectangles and points to the screen (an overlay canvas, with a null camera, has its
// world units in screen pixels).
namespace UnityEngine;

public enum RenderMode
{
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace
}

[RequireComponent(typeof(RectTransform))]
public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public float scaleFactor { get; set; } = 1f;
    public Camera worldCamera { get; set; }

    // An overlay canvas with no canvas above it is the screen: its rectangle is the screen's size in
    // canvas units, centred on the screen and scaled up by scaleFactor to pixels.
    internal override void EngineUpdate(float dt)
    {
        Transform above = transform.parent;
        if (renderMode != RenderMode.ScreenSpaceOverlay || above != null && above.GetComponentInParent<Canvas>() != null) return;
        var rt = (RectTransform)transform;
        rt.sizeDelta = new Vector2(Screen.width, Screen.height) / scaleFactor;
        rt.localScale = Vector3.one * scaleFactor;
        rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
    }
}

public class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
}

public static class RectTransformUtility
{
    private static readonly Vector3[] corners = new Vector3[4];

    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
        cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

    // Whether the point lies in the rectangle's four corners as seen on the screen.
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
    {
        rect.GetWorldCorners(corners);
        Vector2 origin = WorldToScreenPoint(cam, corners[0]);
        Vector2 up = WorldToScreenPoint(cam, corners[1]) - origin, right = WorldToScreenPoint(cam, corners[3]) - origin;
        Vector2 p = screenPoint - origin;
        float s = Vector2.Dot(p, right) / right.sqrMagnitude, t = Vector2.Dot(p, up) / up.sqrMagnitude;
        return s >= 0f && s <= 1f && t >= 0f && t <= 1f;
    }
}
