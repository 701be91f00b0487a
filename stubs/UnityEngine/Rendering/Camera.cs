// Stands in for Unity's Camera, Light and RenderSettings: kept values. Camera.main is the first
// camera that is switched on; WorldToScreenPoint is a plain perspective projection onto Screen.
namespace UnityEngine;

public enum LightType
{
    Point,
}

public enum LightShadows
{
    None,
}

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;

    public static Camera main
    {
        get
        {
            foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (c.isActiveAndEnabled) return c;
            }
            return null;
        }
    }

    /// Pixels from the lower left corner, and the depth in front of the camera in z.
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        Vector3 p = transform.InverseTransformPoint(position);
        float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        return new Vector3(Screen.width * 0.5f + p.x / p.z * f, Screen.height * 0.5f + p.y / p.z * f, p.z);
    }
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;

    public Color color { get; set; } = Color.white;

    public float intensity { get; set; } = 1f;

    public float range { get; set; } = 10f;

    public LightShadows shadows { get; set; }
}

public static class RenderSettings
{
    public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
}
